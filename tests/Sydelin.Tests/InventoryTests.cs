/*
 * Exercises the inventory, goods sale, cash document, record print data and purchase invoice
 * routes end to end over HTTP. Each test builds its own TestHost in a using block and registers an
 * admin before any other call. It then drives the routes with PostOk, GetOk and Post, reading
 * responses as typed models, or as raw JsonElement where it checks computed properties by name.
 * Two helpers at the end build shared request bodies: SaveRecord creates a repair record that
 * consumption and print data refer to, and Invoice builds a purchase invoice whose lines either
 * match a stock code or introduce a new item.
 */
using System.Net;
using System.Text.Json;
using LanmeZa;

namespace Sydelin.Tests;

public sealed class InventoryTests
{
    [Fact]
    public async Task SavedItemIsListedWithGrossPriceAndMarginAndCanBeDeleted()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The price fields go partly as a string and partly as numbers, so the save route is
        // expected to accept both forms.
        var saved = await host.PostOk<InventoryItem>("inventory/save", new { name = "Ekran 15\"", netPrice = "100", vatRate = 23, salePrice = 150, quantity = 2, minQuantity = 3 });

        var item = Assert.Single(await host.GetOk<List<JsonElement>>("inventory"));
        Assert.Equal(saved.Id, item.GetProperty("id").GetString());
        // Worked figures: net 100 at VAT 23 gives gross 123, and the margin is sale price 150
        // minus 123, which is 27. 27 divided by 150 is 18 percent. Low stock holds because
        // quantity 2 is below the minimum of 3.
        Assert.Equal(123m, item.GetProperty("grossPrice").GetDecimal());
        Assert.Equal(27m, item.GetProperty("marginAmount").GetDecimal());
        Assert.Equal(18m, item.GetProperty("marginPercent").GetDecimal());
        Assert.True(item.GetProperty("lowStock").GetBoolean());

        // Saving with the existing id updates rather than adds. Raising quantity to 5, at or above
        // the minimum of 3, is expected to clear the low-stock flag.
        await host.PostOk<InventoryItem>("inventory/save", new { id = saved.Id, name = "Ekran 15\"", quantity = 5, minQuantity = 3 });
        Assert.False(Assert.Single(await host.GetOk<List<JsonElement>>("inventory")).GetProperty("lowStock").GetBoolean());
        await host.PostOk<ApiMessageResponse>("inventory/delete", new InventoryDeleteRequest(saved.Id));
        Assert.Empty(await host.GetOk<List<JsonElement>>("inventory"));
    }

    [Fact]
    public async Task PartTakenForRecordLowersStockAndAppearsInRecordHistory()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await SaveRecord(host, "Z/1");
        var item = await host.PostOk<InventoryItem>("inventory/save", new { name = "Bateria", quantity = 5 });

        await host.PostOk<ApiMessageResponse>("inventory/consume", new InventoryConsumeRequest("Z/1", item.Id, 2, "stock", "wymiana"));
        // Stock starts at 5 and only the "stock" source is expected to take from it. 5 minus 2
        // gives the 3 checked below, while the "purchased" unit of 1 is recorded without touching
        // quantity.
        await host.PostOk<ApiMessageResponse>("inventory/consume", new InventoryConsumeRequest("Z/1", item.Id, 1, "purchased", "kupiona w hurtowni"));

        Assert.Equal(3m, Assert.Single(await host.GetOk<List<InventoryItem>>("inventory")).Quantity);
        var movements = await host.GetOk<List<InventoryMovement>>("inventory/movements");
        // The expected order puts the later purchased entry before the earlier stock entry, so
        // movements are expected newest first.
        Assert.Equal(["Kupiono osobno do zlecenia", "Pobrano do zlecenia"], movements.Where(m => m.NumerZlecenia == "Z/1").Select(m => m.Type));
        // The record number Z/1 goes into the query URL-encoded as Z%2F1.
        var history = await host.GetOk<List<RecordHistoryEntry>>("records/history?numer=Z%2F1");
        Assert.Contains(history, entry => entry.Action == "Pobrano część z magazynu" && entry.To == "Bateria");
        Assert.Contains(history, entry => entry.Action == "Dopisano część kupioną osobno");
    }

    [Fact]
    public async Task TypedInPurchaseInvoiceAddsOneItemRaisesAnotherAndChangesStatus()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The code SSD1 matches the first invoice line, so that line counts as updated. The cable
        // line has no matching code and counts as added.
        await host.PostOk<InventoryItem>("inventory/save", new { name = "Dysk SSD", code = "SSD1", quantity = 1 });

        var result = await host.PostOk<PurchaseInvoiceSaveResponse>("purchase-invoices/save", Invoice("FV/7/2026"));
        Assert.Equal((1, 1), (result.AddedItems, result.UpdatedItems));

        var stock = await host.GetOk<List<InventoryItem>>("inventory");
        // 1 already in stock plus 4 from the invoice gives 5.
        Assert.Equal(5m, stock.Single(i => i.Code == "SSD1").Quantity);
        var cable = stock.Single(i => i.Name == "Kabel USB");
        // The new cable takes net 10 at VAT 23, giving gross 12.30.
        Assert.Equal((10m, 12.30m), (cable.Quantity, cable.GrossPrice));

        var invoice = Assert.Single(await host.GetOk<List<PurchaseInvoice>>("purchase-invoices"));
        Assert.Equal(("manual", "received"), (invoice.Source, invoice.Status));
        await host.PostOk<PurchaseInvoice>("purchase-invoices/status", new PurchaseInvoiceStatusUpdateRequest(invoice.Id, "approved"));
        Assert.Equal("approved", Assert.Single(await host.GetOk<List<PurchaseInvoice>>("purchase-invoices")).Status);
    }

    [Fact]
    public async Task KpSaleOfGoodsLowersStockAndNumbersDocumentsInTurn()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var item = await host.PostOk<InventoryItem>("inventory/save", new { name = "Ładowarka", quantity = 5, salePrice = 123 });
        var goods = Assert.Single(await host.GetOk<List<GoodsItem>>("goods"));
        // A sale price of 123 is expected to show as a net sale price of 100, consistent with 123
        // divided by 1.23.
        Assert.Equal((100m, true), (goods.SaleNetPrice, goods.Available));

        // These transaction requests carry no date, and the expected numbers use the current year.
        var year = DateTime.Now.Year;
        var first = await host.PostOk<FinancialDocument>("goods/transaction", new GoodsTransactionRequest(item.Id, "KP", 2, "Jan Kowalski"));
        var second = await host.PostOk<FinancialDocument>("goods/transaction", new GoodsTransactionRequest(item.Id, "KP", 1, "Anna Nowak"));

        // The amount 246 is 2 units at the sale price of 123. The second KP document follows on as
        // 0002.
        Assert.Equal(($"KP/{year}/0001", 246m), (first.Number, first.Amount));
        Assert.Equal($"KP/{year}/0002", second.Number);
        // 5 minus 2 minus 1 leaves 2.
        Assert.Equal(2m, Assert.Single(await host.GetOk<List<GoodsItem>>("goods")).Quantity);
        Assert.Equal(2, (await host.GetOk<List<FinancialDocument>>("documents")).Count);
    }

    [Fact]
    public async Task KwIsSavedListedAndDeleted()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // The type is sent in lower case and the amount as a string. The expected number is upper
        // case and takes its year from dateIso, not from the clock.
        var saved = await host.PostOk<FinancialDocument>("documents/save", new { documentType = "kw", counterparty = "Hurtownia", amount = "45.50", dateIso = "2026-12-14" });

        Assert.Equal("KW/2026/0001", saved.Number);
        Assert.Equal(saved.Id, Assert.Single(await host.GetOk<List<FinancialDocument>>("documents")).Id);
        await host.PostOk<ApiMessageResponse>("documents/delete", new FinancialDocumentDeleteRequest(saved.Id));
        Assert.Empty(await host.GetOk<List<FinancialDocument>>("documents"));
    }

    [Fact]
    public async Task RecordDocumentGivesContractAndWarrantyData()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        await SaveRecord(host, "Z/2");

        // Print data for Z/2 carries the client saved by SaveRecord, along with the contract and
        // warranty titles and the warranty defaults.
        var data = await host.GetOk<JsonElement>("documents/record?numer=Z%2F2");
        Assert.Equal("Anna Nowak", data.GetProperty("record").GetProperty("klient").GetString());
        Assert.Equal("UMOWA SERWISOWA", data.GetProperty("contractPrintTitle").GetString());
        Assert.Equal("KARTA GWARANCYJNA", data.GetProperty("warrantyPrintTitle").GetString());
        Assert.Equal(3, data.GetProperty("warrantyDefaultPeriodMonths").GetInt32());
        Assert.False(string.IsNullOrEmpty(data.GetProperty("warrantyDefaultTerms").GetString()));
        // Z/9 was never saved, so asking for it is a bad request.
        await TestHost.ReadError(await host.Client.GetAsync("api/documents/record?numer=Z%2F9"), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task StockSalesAndDocumentsRefuseWhatTheRulesForbid()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var part = await host.PostOk<InventoryItem>("inventory/save", new { name = "Wentylator", quantity = 2, salePrice = 30 });
        var noPrice = await host.PostOk<InventoryItem>("inventory/save", new { name = "Pasta", quantity = 3 });

        // Only 2 units exist, so taking 3 for a record and selling 3 must both fail.
        await TestHost.ReadError(await host.Post("inventory/consume", new InventoryConsumeRequest("Z/1", part.Id, 3, "stock", "")), HttpStatusCode.BadRequest);
        await TestHost.ReadError(await host.Post("goods/transaction", new GoodsTransactionRequest(part.Id, "KP", 3, "Jan")), HttpStatusCode.BadRequest);
        // An item saved without salePrice cannot be sold, and the error mentions "ceny".
        Assert.Contains("ceny", await TestHost.ReadError(await host.Post("goods/transaction", new GoodsTransactionRequest(noPrice.Id, "KP", 1, "Jan")), HttpStatusCode.BadRequest));
        // The sorted quantities are still 2 and 3, which shows neither refused call changed stock.
        Assert.Equal([2m, 3m], (await host.GetOk<List<InventoryItem>>("inventory")).Select(i => i.Quantity).Order());

        // A document line whose name is only a space must be refused, and no document may be
        // stored.
        await TestHost.ReadError(await host.Post("documents/save", new { documentType = "WZ", counterparty = "Firma", dateIso = "2026-12-14", items = new[] { new { name = " ", quantity = 1 } } }), HttpStatusCode.BadRequest);
        Assert.Empty(await host.GetOk<List<FinancialDocument>>("documents"));

        await host.PostOk<PurchaseInvoiceSaveResponse>("purchase-invoices/save", Invoice("FV/8/2026"));
        // The repeated invoice differs only in letter case, yet it is refused as a duplicate. The
        // cable count stays at 10 rather than 20, so the refused save added no stock.
        Assert.Contains("już", await TestHost.ReadError(await host.Post("purchase-invoices/save", Invoice("fv/8/2026")), HttpStatusCode.BadRequest));
        Assert.Equal(10m, (await host.GetOk<List<InventoryItem>>("inventory")).Single(i => i.Name == "Kabel USB").Quantity);
    }

    [Fact]
    public async Task RoutesNeedInventoryLicenceAndUserPermissions()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var document = await host.PostOk<FinancialDocument>("documents/save", new { documentType = "KP", counterparty = "Jan", amount = 10, dateIso = "2026-12-14" });
        // Calls that pass jan run under his login, while calls that omit him use the host's
        // default client.
        var jan = await host.LoginAsNewUser("jan");

        // Reading works for jan, but each write below must be forbidden. The goods call expects
        // Forbidden even though no item has id x, so the permission check is expected to come
        // before any lookup.
        await host.GetOk<List<JsonElement>>("inventory", jan);
        await TestHost.ReadError(await host.Post("inventory/save", new { name = "Kabel" }, jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("goods/transaction", new GoodsTransactionRequest("x", "KP", 1, "Jan"), jan), HttpStatusCode.Forbidden);
        await TestHost.ReadError(await host.Post("documents/delete", new FinancialDocumentDeleteRequest(document.Id), jan), HttpStatusCode.Forbidden);
        // The refused delete left the admin's document in place.
        Assert.Single(await host.GetOk<List<FinancialDocument>>("documents"));

        // An expired trial keeps the lists readable and refuses writes with the licence's message.
        host.ExpireTrial();
        foreach (var route in new[] { "inventory", "inventory/movements", "goods", "purchase-invoices" })
        {
            Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("api/" + route)).StatusCode);
        }
        Assert.Contains("okres próbny wygasł", await TestHost.ReadError(await host.Post("inventory/save", new { name = "Kabel" }), HttpStatusCode.Forbidden));
    }

    /// <summary>
    /// Saves a minimal laptop intake under the given number for client Anna Nowak, the name that
    /// RecordDocumentGivesContractAndWarrantyData reads back.
    /// </summary>
    private static Task<JsonElement> SaveRecord(TestHost host, string numer)
    {
        return host.PostOk<JsonElement>("records/intake", new IntakeSaveRequest { NumerZlecenia = numer, Klient = "Anna Nowak", DataPrzyjecia = "2026-12-10", DataPlik = "2026-12-10", Typ = "Laptop" });
    }

    /// <summary>
    /// Builds an anonymous invoice body with a fixed supplier and two lines: a code SSD1 line of 4
    /// at net 150 with no VAT rate, and an uncoded cable line of 10 at net 10 and VAT 23. Only the
    /// number varies, which lets the duplicate test resend the same invoice in different letter
    /// case.
    /// </summary>
    private static object Invoice(string number)
    {
        return new
        {
            invoiceNumber = number,
            supplierName = "Hurtownia",
            supplierNip = "1234567890",
            items = new object[]
            {
                new { name = "Dysk SSD 512", code = "SSD1", quantity = 4, netPrice = 150 },
                new { name = "Kabel USB", quantity = 10, netPrice = 10, vatRate = 23 }
            }
        };
    }
}
