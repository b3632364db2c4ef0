/*
 * Plain data shapes for service-order records, reminders, save results and remembered login, with
 * no behavior of their own. Every string property starts with a default, so an object built
 * without that value reads as empty or as a fixed word rather than null. Reminder requests and
 * items carry the order number as their key.
 */
namespace LanmeZa
{
    /// <summary>
    /// All three values are required positional strings; the time is kept as text and nothing here
    /// parses or checks it.
    /// </summary>
    internal sealed record RecordReminderSaveRequest(string NumerZlecenia, string AtIso, string Message);

    /// <summary>
    /// Unlike the other types, these properties have public setters, so an instance can be changed
    /// after it is created.
    /// </summary>
    internal sealed class RememberedCredentials
    {
        public bool Remember { get; set; }
        public string Login { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// Leaving out Type gives null, not the "follow-up" default that ReminderItem uses.
    /// </summary>
    internal sealed record ReminderActionRequest(string NumerZlecenia, string? Type = null);

    internal sealed class ReminderItem
    {
        public string NumerZlecenia { get; init; } = string.Empty;
        public string Klient { get; init; } = string.Empty;
        public string Telefon { get; init; } = string.Empty;
        public string DueDateText { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        /// <summary>
        /// A reminder built without an explicit Type gets "follow-up".
        /// </summary>
        public string Type { get; init; } = "follow-up";
    }

    /// <summary>
    /// FilePath and Record are nullable, so a response can carry only the message.
    /// </summary>
    internal sealed record SaveResponse(string Message, string? FilePath, ServiceRecordSummary? Record);

    /// <summary>
    /// Properties are init-only and cannot be reassigned after construction. The exceptions are the
    /// defaults "person" for TypKlienta and "open" for StatusKey.
    /// </summary>
    internal sealed class ServiceRecordSummary
    {
        public string NumerZlecenia { get; init; } = "";
        public string Klient { get; init; } = "";
        public string TypKlienta { get; init; } = "person";
        public string NipKlienta { get; init; } = "";
        public string Telefon { get; init; } = "";
        public string Email { get; init; } = "";
        public string DataPrzyjecia { get; init; } = "";
        public string DataZakonczenia { get; init; } = "";
        public string TypSprzetu { get; init; } = "";
        public string Producent { get; init; } = "";
        public string Model { get; init; } = "";
        public string NumerSeryjny { get; init; } = "";
        public string Gwarancja { get; init; } = "";
        public string GwarancjaPrzyjecia { get; init; } = "";
        public string StanWizualny { get; init; } = "";
        public string Opakowanie { get; init; } = "";
        public string Akcesoria { get; init; } = "";
        public string ReturnChecklist { get; init; } = "";
        public string PasswordsAndLocks { get; init; } = "";
        public string Usterka { get; init; } = "";
        public string ZakresPrac { get; init; } = "";
        public string RepairRefusalReason { get; init; } = "";
        public string Status { get; init; } = "";
        public string StatusKey { get; init; } = "open";
        public string Wystawil { get; init; } = "";
        public bool DisposalConsent { get; init; }
        /// <summary>
        /// An unset price is 0, and the bools in this block default to false.
        /// </summary>
        public decimal EstimatedRepairPrice { get; init; }
        public bool PickupWithoutRepair { get; init; }
        public bool HasHandover { get; init; }
        /// <summary>
        /// When not set, this holds DateTime.MinValue, so such records sort before every dated one.
        /// </summary>
        public DateTime SortDate { get; init; }
        public bool ReminderPending { get; init; }
        public bool FollowUpReminderPending { get; init; }
        public bool ReminderEnabled { get; init; }
        public string ReminderDueText { get; init; } = "";
        public bool CustomReminderPending { get; init; }
        public bool CustomReminderCompleted { get; init; }
        public string CustomReminderAtIso { get; init; } = "";
        public string CustomReminderText { get; init; } = "";
        public bool IntakeEdited { get; init; }
        public string EditedAtText { get; init; } = "";
        public string EditedBy { get; init; } = "";
        public string Tag { get; init; } = "";
        public string InternalNote { get; init; } = "";
        public string PlannedAtText { get; init; } = "";
        public string PlannedAtIso { get; init; } = "";
        public bool RepeatedIssueWarning { get; init; }
        /// <summary>
        /// Each instance gets its own empty dictionary. Its keys compare case-sensitively, and its
        /// entries can still be changed even though the property itself is init-only.
        /// </summary>
        public Dictionary<string, string> DeviceFields { get; init; } = new();
    }
}
