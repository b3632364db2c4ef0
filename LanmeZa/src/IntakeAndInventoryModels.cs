/*
 * Data shapes for service intake, handover and inventory: requests for saving an intake or
 * handover, a stored intake record, and inventory items, stock consumption, deletion and
 * movements. Nearly all types only carry data; the logic is in InventoryItem's computed members,
 * which work out an effective gross price from the entered prices and VAT rate, then a margin
 * against the sale price. Defaults set here, such as client type "person", unit "szt." and a 23%
 * VAT rate, apply whenever a caller or payload leaves those values out.
 */
using System.Text.Json.Serialization;

namespace LanmeZa;

/// <summary>
/// TypKlienta and NipKlienta are init properties rather than constructor parameters, so a caller
/// using only the positional constructor gets "person" and an empty tax number.
/// </summary>
internal sealed record HandoverSaveRequest(
    string NumerZlecenia,
    string DataZakonczenia,
    string DataPlik,
    string Klient,
    string Telefon,
    string Email,
    string TypSprzetu,
    string Gwarancja,
    string ZakresPrac,
    string Wystawil,
    bool PickupWithoutRepair,
    string RepairRefusalReason)
{
    public string TypKlienta { get; init; } = "person";
    public string NipKlienta { get; init; } = "";
}

/// <summary>
/// All values are init-only once built, and the intake date is kept both as the DataPrzyjecia text
/// and as a DateTime in SortDate.
/// </summary>
internal sealed class IntakeRecord
{
    public string FilePath { get; init; } = "";
    public string NumerZlecenia { get; init; } = "";
    public string Klient { get; init; } = "";
    public string TypKlienta { get; init; } = "person";
    public string NipKlienta { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";
    public string TypSprzetu { get; init; } = "";
    public string Producent { get; init; } = "";
    public string Model { get; init; } = "";
    public string NumerSeryjny { get; init; } = "";
    public string Gwarancja { get; init; } = "";
    public string StanWizualny { get; init; } = "";
    public string Opakowanie { get; init; } = "";
    public string Akcesoria { get; init; } = "";
    public string ReturnChecklist { get; init; } = "";
    public string PasswordsAndLocks { get; init; } = "";
    public bool DisposalConsent { get; init; }
    public string Usterka { get; init; } = "";
    public string DataPrzyjecia { get; init; } = "";
    public decimal EstimatedRepairPrice { get; init; }
    public DateTime SortDate { get; init; }
}

/// <summary>
/// Mutable setters with non-null defaults; DeviceFields starts as an empty dictionary, so it is
/// non-null unless something assigns null to it.
/// </summary>
internal sealed class IntakeSaveRequest
{
    public string NumerZlecenia { get; set; } = "";
    public string DataPrzyjecia { get; set; } = "";
    public string DataPlik { get; set; } = "";
    public string Klient { get; set; } = "";
    public string TypKlienta { get; set; } = "person";
    public string NipKlienta { get; set; } = "";
    public string Telefon { get; set; } = "";
    public string Email { get; set; } = "";
    public string Typ { get; set; } = "";
    public string Producent { get; set; } = "";
    public string Model { get; set; } = "";
    public string NumerSeryjny { get; set; } = "";
    public string Gwarancja { get; set; } = "";
    public string StanWizualny { get; set; } = "";
    public string Opakowanie { get; set; } = "";
    public string Akcesoria { get; set; } = "";
    public string ReturnChecklist { get; set; } = "";
    public string PasswordsAndLocks { get; set; } = "";
    public bool DisposalConsent { get; set; }
    public string Usterka { get; set; } = "";
    public decimal EstimatedRepairPrice { get; set; }
    public string Tag { get; set; } = "";
    public string InternalNote { get; set; } = "";
    public string PlannedAtIso { get; set; } = "";
    public Dictionary<string, string> DeviceFields { get; set; } = new();
}

internal sealed class InventoryItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Category { get; set; } = "";
    public string Unit { get; set; } = "szt.";
    public decimal Quantity { get; set; }
    public decimal MinQuantity { get; set; }
    public decimal NetPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public decimal VatRate { get; set; } = 23m;
    public decimal SalePrice { get; set; }
    public string UpdatedAtIso { get; set; } = "";

    /// <summary>
    /// The comparison uses &lt;=, so an item exactly at its minimum counts as low; a new item with
    /// both values left at zero is low too.
    /// </summary>
    public bool LowStock => Quantity <= MinQuantity;
    /// <summary>
    /// The derived price and margins are excluded from JSON so the stored file keeps only the
    /// entered prices.
    /// </summary>
    [JsonIgnore]
    public decimal EffectiveGrossPrice
    {
        get
        {
            // An entered gross price above zero wins over the net price; when neither price is
            // positive the result is 0.
            if (GrossPrice > 0) return GrossPrice;
            if (NetPrice <= 0) return 0;
            // Net times (1 + rate/100), rounded to two decimals with banker's rounding by default;
            // for example net 100.00 at 23% gives 123.00, and net 10.05 at 8% gives 10.854, returned
            // as 10.85.
            return Math.Round(NetPrice * (1 + (VatRate / 100m)), 2);
        }
    }
    /// <summary>
    /// Zero when no sale price is set, and negative when the item sells below its effective gross
    /// price; for example, sale 150.00 against gross 123.00 gives 27.00.
    /// </summary>
    [JsonIgnore] public decimal MarginAmount => SalePrice > 0 ? SalePrice - EffectiveGrossPrice : 0;
    /// <summary>
    /// The percentage is taken against the sale price, not the cost: 27.00 / 150.00 * 100 gives
    /// 18.00. The SalePrice guard also avoids dividing by zero.
    /// </summary>
    [JsonIgnore] public decimal MarginPercent => SalePrice > 0 ? Math.Round(MarginAmount / SalePrice * 100m, 2) : 0;
}

/// <summary>
/// Quantity is a decimal, like InventoryItem.Quantity, so a consumed amount can be fractional.
/// </summary>
internal sealed record InventoryConsumeRequest(
    string NumerZlecenia,
    string ItemId,
    decimal Quantity,
    string Source,
    string Note);

internal sealed record InventoryDeleteRequest(string ItemId);

/// <summary>
/// Mirrors the editable InventoryItem fields with the same defaults, but has no UpdatedAtIso and
/// none of the derived price or margin values.
/// </summary>
internal sealed class InventoryItemSaveRequest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Category { get; set; } = "";
    public string Unit { get; set; } = "szt.";
    public decimal Quantity { get; set; }
    public decimal MinQuantity { get; set; }
    public decimal NetPrice { get; set; }
    public decimal GrossPrice { get; set; }
    public decimal VatRate { get; set; } = 23m;
    public decimal SalePrice { get; set; }
}

/// <summary>
/// The item name is stored as text alongside ItemId, and Type is a free string with no fixed set of
/// values in this type.
/// </summary>
internal sealed class InventoryMovement
{
    public string Id { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string AtIso { get; set; } = "";
    public string User { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal Quantity { get; set; }
    public string NumerZlecenia { get; set; } = "";
    public string Note { get; set; } = "";
}
