/*
 * Carries print titles, default terms, confirmation text and the default warranty period in
 * months.
 */
namespace LanmeZa;

internal sealed record DocumentTemplatesRequest(
    string ContractPrintTitle,
    string ContractDefaultTerms,
    string ContractConfirmationText,
    string WarrantyPrintTitle,
    string WarrantyDefaultTerms,
    int WarrantyDefaultPeriodMonths);
