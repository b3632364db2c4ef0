namespace LanmeZa;

internal sealed class DashboardResponse
{
    public int OpenCount { get; set; }
    public int IssuedCount { get; set; }
    public int DueReminderCount { get; set; }
    public int NoContactCount { get; set; }
    public int LowStockCount { get; set; }
    public int PlannedTodayCount { get; set; }
    /// <summary>
    /// Both properties start non-null, so an empty dashboard serialises as empty objects and lists
    /// rather than null.
    /// </summary>
    public BackupStatusResponse BackupStatus { get; set; } = new();
    public List<ServiceRecordSummary> RepeatedIssues { get; set; } = new();
}
