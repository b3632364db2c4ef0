/*
 * Mutable metadata for one record, identified by NumerZlecenia, with the request and response
 * records that carry it and the history entries it collects; timestamps are kept as plain strings.
 */
namespace LanmeZa
{
internal sealed class RecordMetadata
{
    /// <summary>
    /// Starts empty, while the other string properties stay null until set.
    /// </summary>
    public string NumerZlecenia { get; set; } = string.Empty;
    public string ManualStatus { get; set; }
    public string StatusChangedAtIso { get; set; }
    public string ReminderHandledAtIso { get; set; }
    public string CustomReminderAtIso { get; set; }
    public string CustomReminderText { get; set; }
    public string CustomReminderHandledAtIso { get; set; }
    public string EditedAtIso { get; set; }
    public string EditedBy { get; set; }
    public string Tag { get; set; }
    public string InternalNote { get; set; }
    public string PlannedAtIso { get; set; }
    /// <summary>
    /// Both collections start empty, so a new instance can be added to at once, though the setters
    /// still accept null.
    /// </summary>
    public Dictionary<string, string> DeviceFields { get; set; } = new();
    public List<RecordHistoryEntry> History { get; set; } = new();
}

/// <summary>
/// PrivateNote is null when omitted and has no matching RecordMetadata property.
/// </summary>
internal sealed record RecordMetadataSaveRequest(string NumerZlecenia, string Tag, string InternalNote, string PlannedAtIso, Dictionary<string, string> DeviceFields, string PrivateNote = null);
internal sealed record RecordPrivateNoteResponse(string NumerZlecenia, string Note);

internal sealed class RecordHistoryEntry
{
    /// <summary>
    /// Every field starts as an empty string, never null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string AtIso { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
}
