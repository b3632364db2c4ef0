namespace LanmeZa;

/// <summary>
/// Pojedyncza pozycja dokumentu.
/// </summary>
internal sealed class FinancialDocumentLine
{
    public string InventoryItemId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    /// <summary>
    /// New lines default to the "szt." unit.
    /// </summary>
    public string Unit { get; set; } = "szt.";
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// A cash (KP, KW) or goods issue (WZ) document. Amount and AmountInWords are stored separately
/// from Items, so nothing here keeps them in step.
/// </summary>
internal sealed class FinancialDocument
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Free-form type string, so any value is accepted here.
    /// </summary>
    public string DocumentType { get; set; } = string.Empty;

    public string Number { get; set; } = string.Empty;
    /// <summary>
    /// Dates are kept as strings and are not parsed or checked by this class.
    /// </summary>
    public string DateIso { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string AmountInWords { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Gotówka" when no payment method is given.
    /// </summary>
    public string PaymentMethod { get; set; } = "Gotówka";
    public string OrderNumber { get; set; } = string.Empty;
    public List<FinancialDocumentLine> Items { get; set; } = new();
    public string CreatedAtIso { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
}
