namespace LanmeZa;

/// <summary>
/// Data for returning a device to its client, including pickup without repair and the reason it was
/// refused.
/// </summary>
internal sealed class HandoverRecord
{
    public string FilePath { get; init; } = string.Empty;
    public string NumerZlecenia { get; init; } = string.Empty;
    public string Klient { get; init; } = string.Empty;
    /// <summary>
    /// Client type defaults to "person" when not set.
    /// </summary>
    public string TypKlienta { get; init; } = "person";
    public string NipKlienta { get; init; } = string.Empty;
    public string Telefon { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string TypSprzetu { get; init; } = string.Empty;
    public string Gwarancja { get; init; } = string.Empty;
    public string ZakresPrac { get; init; } = string.Empty;
    public bool PickupWithoutRepair { get; init; }
    public string RepairRefusalReason { get; init; } = string.Empty;
    public string Wystawil { get; init; } = string.Empty;
    public string DataZakonczenia { get; init; } = string.Empty;
    /// <summary>
    /// Handover date, or the file's write time; orders the records and stands in for a missing
    /// status-change date.
    /// </summary>
    public DateTime SortDate { get; init; }
}
