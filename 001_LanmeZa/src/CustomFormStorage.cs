using System.Text.Json;

namespace LanmeZa;

/// <summary>
/// Values maps field keys to their entered text, with every value kept as a string.
/// </summary>
internal sealed record CustomFormEntrySaveRequest(string FormId, Dictionary<string, string> Values);
internal sealed record CustomTableSaveRequest(string Id, string Name, List<string> Columns);
internal sealed record CustomTableRowsSaveRequest(string TableId, List<CustomTableRow> Rows);
internal sealed record CustomTableDeleteRequest(string TableId);
/// <summary>
/// DateIso holds the date as text; Done marks whether the item is finished.
/// </summary>
internal sealed record CalendarItemSaveRequest(
    string Id,
    string NumerZlecenia,
    string Type,
    string Title,
    string DateIso,
    string Note,
    bool Done);
