/*
 * Describes one goods movement. Optional fields default to empty, "Gotówka" payment, and no
 * explicit unit price.
 */
namespace LanmeZa;

internal sealed record GoodsTransactionRequest(
    string ItemId,
    string DocumentType,
    decimal Quantity,
    string Counterparty,
    string Address = "",
    string Nip = "",
    string PaymentMethod = "Gotówka",
    string Description = "",
    decimal? UnitPrice = null);
