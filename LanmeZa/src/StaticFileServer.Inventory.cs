namespace LanmeZa;

/// <summary>
/// API routes for stock, goods, purchase invoices and printed documents.
/// </summary>
internal sealed partial class StaticFileServer
{
    private void MapInventoryRoutes()
    {
        // Stock: the list carries the derived gross price and margins, which the stored item
        // leaves out of its JSON.
        MapGet("inventory", request =>
        {
            RequireStockAccess(request, write: false);
            return _databaseService.GetInventory().Select(item => new
            {
                item.Id,
                item.Name,
                item.Code,
                item.Category,
                item.Unit,
                item.Quantity,
                item.MinQuantity,
                item.NetPrice,
                item.GrossPrice,
                item.VatRate,
                item.SalePrice,
                item.UpdatedAtIso,
                item.LowStock,
                item.EffectiveGrossPrice,
                item.MarginAmount,
                item.MarginPercent
            }).ToList();
        });
        MapWrite("inventory/save", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.SaveInventoryItem(request.Read<InventoryItemSaveRequest>(), request.CurrentUser);
        });
        MapWrite("inventory/delete", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.DeleteInventoryItem(request.Read<InventoryDeleteRequest>(), request.CurrentUser);
        });
        MapWrite("inventory/consume", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.ConsumeInventory(request.Read<InventoryConsumeRequest>(), request.CurrentUser);
        });
        MapGet("inventory/movements", request =>
        {
            RequireStockAccess(request, write: false);
            return _databaseService.GetInventoryMovements();
        });

        // Purchase invoices, typed in by hand or taken over from KSeF.
        MapGet("purchase-invoices", request =>
        {
            RequireStockAccess(request, write: false);
            return _databaseService.GetPurchaseInvoices();
        });
        MapWrite("purchase-invoices/save", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.SavePurchaseInvoice(request.Read<PurchaseInvoice>(), request.CurrentUser);
        });
        MapWrite("purchase-invoices/status", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.UpdatePurchaseInvoiceStatus(request.Read<PurchaseInvoiceStatusUpdateRequest>());
        });

        // Goods: a sale (KP) or an issue (WZ) lowers the stock and makes the document.
        MapGet("goods", request =>
        {
            RequireStockAccess(request, write: false);
            return _databaseService.GetGoods();
        });
        MapWrite("goods/transaction", request =>
        {
            RequireStockAccess(request, write: true);
            return _databaseService.CreateGoodsTransaction(request.Read<GoodsTransactionRequest>(), request.CurrentUser);
        });

        // Printed documents: KP, KW and WZ, and the data for a record's contract and warranty card.
        MapGet("documents", _ => _databaseService.GetFinancialDocuments());
        MapWrite("documents/save", request => _databaseService.SaveFinancialDocument(request.Read<FinancialDocument>(), request.CurrentUser));
        MapWrite("documents/delete", request =>
        {
            Require(request.CurrentUser.CanDeleteDocuments, "Nie masz uprawnienia do usuwania dokumentów.");
            return _databaseService.DeleteFinancialDocument(request.Read<FinancialDocumentDeleteRequest>());
        });
        MapGet("documents/record", request =>
        {
            var record = _databaseService.GetRecord(request.QueryValue("numer"))
                         ?? throw new ArgumentException("Nie znaleziono zlecenia o podanym numerze.");
            var settings = _databaseService.GetSettings();
            return new
            {
                Record = record,
                settings.ContractPrintTitle,
                settings.ContractDefaultTerms,
                settings.ContractConfirmationText,
                settings.WarrantyPrintTitle,
                settings.WarrantyDefaultTerms,
                settings.WarrantyDefaultPeriodMonths
            };
        });
    }

    /// <summary>
    /// Stock, goods and purchase invoices are refused by a licence that leaves the inventory out;
    /// a missing or expired licence (read-only) still lets them be read. Writes also need a user
    /// allowed to manage the stock.
    /// </summary>
    private void RequireStockAccess(ApiRequest request, bool write)
    {
        var status = _licenseService.GetStatus();
        Require(status.CanUseInventory || !write && status.IsReadOnly, "Licencja nie obejmuje magazynu albo wygasła. Aktywuj licencję, aby korzystać z magazynu.");
        if (write)
        {
            Require(request.CurrentUser.CanManageInventory, "Nie masz uprawnienia do zarządzania magazynem.");
        }
    }
}
