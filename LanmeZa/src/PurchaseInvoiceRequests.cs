using System.IO.Compression;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LanmeZa
{
/// <summary>
/// Authentication mode defaults to "token" and sync mode to "current" when a caller gives only the
/// NIP, token, environment and date range.
/// </summary>
internal sealed record KsefInvoiceImportRequest(string Nip, string KsefToken, string Environment, string From, string To, string AuthenticationMode = "token", string SyncMode = "current");
/// <summary>
/// Every field defaults to an empty string, so a request can carry any subset of certificate, key,
/// password and offline certificate.
/// </summary>
internal sealed record KsefCertificateSaveRequest(string CertificatePem = "", string PrivateKeyPem = "", string Password = "", string OfflineCertificatePem = "");
/// <summary>
/// Added and updated counts are reported separately from the total line count.
/// </summary>
internal sealed record PurchaseInvoiceSaveResponse(string Message, int AddedItems, int UpdatedItems, int LineCount);
internal sealed record PurchaseInvoiceStatusUpdateRequest(string InvoiceId, string Status);
}
