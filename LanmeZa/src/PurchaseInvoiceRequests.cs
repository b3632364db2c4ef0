/*
 * Positional records carrying the strings and counts passed in and out for purchase invoice
 * operations; they hold data only.
 */
namespace LanmeZa
{
/// <summary>
/// Callers that omit the last two arguments get AuthenticationMode "token" and SyncMode "current".
/// </summary>
internal sealed record KsefInvoiceImportRequest(string Nip, string KsefToken, string Environment, string From, string To, string AuthenticationMode = "token", string SyncMode = "current");
internal sealed record KsefCertificateSaveRequest(string CertificatePem = "", string PrivateKeyPem = "", string Password = "", string OfflineCertificatePem = "");
internal sealed record PurchaseInvoiceSaveResponse(string Message, int AddedItems, int UpdatedItems, int LineCount);
internal sealed record PurchaseInvoiceStatusUpdateRequest(string InvoiceId, string Status);
}
