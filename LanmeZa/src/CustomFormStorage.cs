/*
 * Defines the data shapes for custom forms, custom tables and calendar items: immutable request
 * records that carry what a caller sends to save or delete, and mutable classes holding the stored
 * definitions, rows, entries and calendar items. In the classes, string properties start empty
 * rather than null, and lists and dictionaries start as empty instances, so a new object has no
 * null members.
 */
namespace LanmeZa;

/// <summary>
/// Values maps field keys to their entered text, with every value kept as a string.
/// </summary>
internal sealed record CustomFormEntrySaveRequest(string FormId, Dictionary<string, string> Values);
internal sealed record CustomTableSaveRequest(string Id, string Name, List<string> Columns);
internal sealed record CustomTableRowsSaveRequest(string TableId, List<CustomTableRow> Rows);
/// <summary>
/// Only the table Id identifies what to delete.
/// </summary>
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

internal sealed class CalendarItem
{
    public string Id { get; set; } = string.Empty;
    public string NumerZlecenia { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string DateIso { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public bool Done { get; set; }
}

internal sealed class CustomTableDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
    public List<CustomTableRow> Rows { get; set; } = new();
    /// <summary>
    /// Kept as text, like DateIso, not as a date type.
    /// </summary>
    public string UpdatedAt { get; set; } = string.Empty;
}

internal sealed class CustomTableRow
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Keys compare ordinally and case-insensitively, so "Name" and "name" address the same cell: a
    /// second Add throws, while the indexer overwrites.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class CustomFormDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a form counts as visible unless it is explicitly set false.
    /// </summary>
    public bool Visible { get; set; } = true;
    public List<CustomFormFieldDefinition> Fields { get; set; } = new();
}

internal sealed class CustomFormFieldDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// A field created without a type counts as "text".
    /// </summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public List<string> Options { get; set; } = new();
}

internal sealed class CustomFormEntry
{
    public string Id { get; set; } = string.Empty;
    public string FormId { get; set; } = string.Empty;
    public string SavedAtIso { get; set; } = string.Empty;
    /// <summary>
    /// Uses the same case-insensitive key rule as CustomTableRow.Values.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
