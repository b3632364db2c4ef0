/*
 * Identifies, by Id, the financial document that a delete should remove.
 */
namespace LanmeZa;

internal sealed record FinancialDocumentDeleteRequest(string Id);
