/*
 * Plain data types for the login, account recovery, backup, app info, built-in form and calendar
 * delete exchanges, with no behavior of their own. Positional records fix all their values at
 * construction. The classes use init-only properties, except BackupStatusResponse and
 * BuiltInFormDefinition, whose setters allow filling them in after creation. String properties
 * start as empty strings rather than null.
 */
namespace LanmeZa;

internal sealed record ApiMessageResponse(string Message);

internal sealed record AuthLoginRequest(string Login, string Password);
internal sealed class AuthRecoveryCodeResponse
{
    /// <summary>
    /// The expiry is carried as preformatted text, not a DateTime, so callers cannot compare or
    /// compute with it.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Login { get; init; } = string.Empty;
    public string RecoveryCode { get; init; } = string.Empty;
    public string ExpiresAtText { get; init; } = string.Empty;
}
internal sealed class AuthRecoveryQuestionResponse
{
    public string DisplayName { get; init; } = string.Empty;
    public string SecurityQuestion { get; init; } = string.Empty;
}
internal sealed record AuthRecoveryResetRequest(string Login, string RecoveryCode, string NewPassword);
internal sealed record AuthRecoveryStartRequest(string Identifier);
internal sealed record AuthRecoveryVerifyRequest(string Identifier, string SecurityAnswer);
internal sealed record AuthRegisterRequest(string Login, string DisplayName, string Password, string SecurityQuestion, string SecurityAnswer);
internal sealed class AuthSession
{
    public string Login { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here enforces DateTimeKind.Utc; if never assigned, this is DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresAtUtc { get; init; }
}
internal sealed class AuthStatusResponse
{
    public bool HasUsers { get; init; }
    public bool Authenticated { get; init; }
    /// <summary>
    /// This is the only nullable member in these types, so readers must handle null.
    /// </summary>
    public UserSummary? CurrentUser { get; init; }
}
internal sealed record BackupExportResponse(string Message, string FilePath);
/// <summary>
/// The file body travels as a string, so whoever builds or reads this must encode and decode it.
/// </summary>
internal sealed record BackupImportRequest(string FileName, string ContentBase64);
internal sealed class BackupStatusResponse
{
    public bool TargetAvailable { get; set; }
    public bool Warning { get; set; }
    public int DaysSinceBackup { get; set; }
    public string Message { get; set; } = string.Empty;
    public string LastBackupAtText { get; set; } = string.Empty;
    public string LastBackupPath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
}
internal sealed class AppInfoResponse
{
    public string DatabasePath { get; init; } = string.Empty;
    public string BackupPath { get; init; } = string.Empty;
    public int DueReminderCount { get; init; }
    public string Creator { get; init; } = string.Empty;
    public string ProgramTitle { get; init; } = string.Empty;
    public string ProgramVersion { get; init; } = string.Empty;
    /// <summary>
    /// Starts as a fresh instance, so it is not null unless a caller explicitly assigns null.
    /// </summary>
    public BackupStatusResponse BackupStatus { get; init; } = new();
}
internal sealed class BuiltInFormDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Href { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Definitions count as visible unless this is set to false.
    /// </summary>
    public bool Visible { get; set; } = true;
}
internal sealed record CalendarDeleteRequest(string Id);
