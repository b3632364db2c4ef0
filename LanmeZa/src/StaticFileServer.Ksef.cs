namespace LanmeZa;

/// <summary>
/// API routes for KSeF purchase invoice import.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapKsefRoutes()
    {
        MapWrite("ksef/certificate", request =>
        {
            RequireKsefAccess(request);
            return _databaseService.SaveKsefCertificate(request.Read<KsefCertificateSaveRequest>());
        });
        // Received invoices are recorded as purchase invoices; taking their lines into stock goes
        // through purchase-invoices/save with Source "ksef".
        MapWrite("ksef/import", request =>
        {
            RequireKsefAccess(request);
            return new KsefClient(_databaseService).ImportAsync(request.Read<KsefInvoiceImportRequest>(), request.CurrentUser).GetAwaiter().GetResult();
        });
        MapGet("ksef/qr", request =>
        {
            RequireKsefAccess(request);
            var invoice = _databaseService.GetPurchaseInvoices().FirstOrDefault(item => string.Equals(item.Id, request.QueryValue("invoiceId"), StringComparison.OrdinalIgnoreCase))
                          ?? throw new ArgumentException("Nie znaleziono faktury zakupu.");
            return KsefClient.BuildQr(invoice);
        });
    }

    /// <summary>
    /// KSeF needs a licence that covers the inventory and a user allowed to manage the stock.
    /// </summary>
    private void RequireKsefAccess(ApiRequest request)
    {
        Require(_licenseService.GetStatus().CanUseInventory, "Licencja nie obejmuje magazynu albo wygasła. Aktywuj licencję, aby korzystać z KSeF.");
        Require(request.CurrentUser.CanManageInventory, "Nie masz uprawnienia do pobierania faktur z KSeF.");
    }
}
