namespace LanmeZa;

internal sealed class GoodsItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Unit { get; init; } = "szt.";
    public decimal Quantity { get; init; }
    public decimal SalePrice { get; init; }
    /// <summary>
    /// Percentage value, so 23 means 23%.
    /// </summary>
    public decimal VatRate { get; init; }

    /// <summary>Cena sprzedaży netto przeliczona z ceny brutto (ceny w kartotece są brutto z VAT).</summary>
    public decimal SaleNetPrice => SalePrice > 0m
        ? decimal.Round(SalePrice / (1m + VatRate / 100m), 2)
        : 0m;

    /// <summary>
    /// Zero or negative stock counts as unavailable.
    /// </summary>
    public bool Available => Quantity > 0m;
}
