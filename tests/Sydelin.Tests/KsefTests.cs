/*
 * Drives KSeF invoice import end to end over HTTP. Each test starts a TestHost, registers an
 * admin, writes FA (3) invoice XML files into a per-test temp folder that KsefStubServer serves,
 * and calls ksef/import through the Import helper. The constructor starts the server and points
 * DORTATIA_KSEF_URL_TEST at it, so every TEST-environment request lands there; Dispose clears the
 * variable, stops the server and deletes the folder. Results are checked on the returned
 * KsefInvoiceImportResult, on saved purchase invoices and stock, and on the sync checkpoint file
 * read straight from disk.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using KsefStub;
using LanmeZa;

namespace Sydelin.Tests;

/// <summary>
/// KSeF import through HTTP against the stand-in in stubs/KsefStub; the TEST environment's address
/// points at it, so nothing reaches the real KSeF. One class, so the tests run one after another.
/// </summary>
public sealed class KsefTests : IDisposable
{
    /// <summary>
    /// Buyer NIP, used in the certificate subject, in every import request and in the checkpoint
    /// key; only invoices written with it are expected back.
    /// </summary>
    private const string BuyerNip = "5250001009";
    /// <summary>
    /// Seller NIP written into every invoice; KSeF numbers are expected to start with it and the QR
    /// link carries it.
    /// </summary>
    private const string SellerNip = "7740001454";
    /// <summary>
    /// Token handed to KsefStubServer and sent by Import by default; the refusal test sends a
    /// different string in its place.
    /// </summary>
    private const string Token = "20261214-EC-0123456789-ABCDEF0123-45|nip-5250001009|token-testowy";
    /// <summary>
    /// A new GUID-named folder for each test instance, so invoices written by one test never appear
    /// in another's import.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sydelin-ksef", Guid.NewGuid().ToString("N"));
    private readonly KsefStubServer _stub;

    public KsefTests()
    {
        // The folder has to exist before KsefStubServer is given it.
        Directory.CreateDirectory(_folder);
        _stub = new KsefStubServer(Token, BuyerNip, _folder);
        _stub.Start();
        // Process-wide variable that makes the app resolve the TEST environment to this server;
        // BaseAddress is read after Start.
        Environment.SetEnvironmentVariable("DORTATIA_KSEF_URL_TEST", _stub.BaseAddress.ToString());
    }

    public void Dispose()
    {
        // Cleared before the server stops, so no later host resolves TEST to an address that no
        // longer answers.
        Environment.SetEnvironmentVariable("DORTATIA_KSEF_URL_TEST", null);
        _stub.Dispose();
        // Recursive delete also removes every invoice file the test wrote.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Runs once with an RSA 2048 key and once with an ECDSA P-256 key, so both signing paths are
    /// checked.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CertificateIsSavedOutsideTheDatabaseAndSignsTheImport(bool ellipticCurve)
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        using AsymmetricAlgorithm key = ellipticCurve ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
        // The subject carries the buyer NIP in SERIALNUMBER with the VATPL- prefix.
        var subject = $"CN=Serwis Testowy, SERIALNUMBER=VATPL-{BuyerNip}";
        // CertificateRequest needs the concrete key type and RSA also needs a padding; validity
        // starts a day back so the certificate is already valid when the import runs.
        using var certificate = (key is ECDsa ec ? new CertificateRequest(subject, ec, HashAlgorithmName.SHA256) : new CertificateRequest(subject, (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Key exported as password-encrypted PKCS#8 PEM; saving it only works with the same
        // password.
        var keyPem = key.ExportEncryptedPkcs8PrivateKeyPem("haslo-klucza", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000));
        // The wrong password is refused with 400, and the next line shows a certificate import is
        // refused while no certificate is saved.
        await TestHost.ReadError(await host.Post("ksef/certificate", new KsefCertificateSaveRequest(certificate.ExportCertificatePem(), keyPem, "zle-haslo")), HttpStatusCode.BadRequest);
        await TestHost.ReadError(await Import(host, "certificate"), HttpStatusCode.BadRequest);

        await host.PostOk<ApiMessageResponse>("ksef/certificate", new KsefCertificateSaveRequest(certificate.ExportCertificatePem(), keyPem, "haslo-klucza"));
        // The key lands under AppDataRoot/KSeF, and the next assertion checks that no .key file
        // exists anywhere under the database root.
        Assert.True(File.Exists(Path.Combine(host.AppDataRoot, "KSeF", "Uwierzytelnianie.key")));
        Assert.Empty(Directory.EnumerateFiles(host.Database.DatabaseRoot, "*.key", SearchOption.AllDirectories));
        // One invoice, so the signed import has something to return.
        WriteInvoice("FV/1/12/2026", "2026-12-10", BuyerNip, ("Ekran", "EKR-1", "szt.", 1m, 100m, "23"));

        // Certificate authentication: Import sends an empty token when authentication is not
        // "token".
        var result = await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host, "certificate"));
        Assert.Equal("FV/1/12/2026", Assert.Single(result.Invoices).InvoiceNumber);
    }

    [Fact]
    public async Task TokenImportWalksTheDaysReadsTheLinesAndAdvancesTheCheckpoint()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var file = WriteInvoice("FV/7/12/2026", "2026-12-10", BuyerNip, ("Bateria Li-Ion", "BAT-7", "szt.", 2m, 45.50m, "23"), ("Pasta termiczna", "", "op.", 1m, 12m, "8"));
        var grossPriced = WriteInvoice("FV/8/12/2026", "2026-12-11", BuyerNip, ("Taśma", "T-1", "szt.", 3m, 5m, "23"));
        // Swaps the net unit price P_9A for the gross price P_9B 6.15; at 23% VAT, 6.15 / 1.23 =
        // 5, the net price expected further down.
        File.WriteAllText(grossPriced, File.ReadAllText(grossPriced).Replace("<P_9A>5</P_9A>", "<P_9B>6.15</P_9B>"));
        // Invoice for another buyer NIP, which must never be returned.
        WriteInvoice("FV/9/12/2026", "2026-12-11", "1111111111", ("Cudza część", "X", "szt.", 1m, 1m, "23"));
        // A run from a later start date records none of the days it skipped as done.
        Assert.Equal("FV/8/12/2026", Assert.Single((await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host, from: "2026-12-11"))).Invoices).InvoiceNumber);

        // With from left empty the run covers both days, which shows the earlier narrower run left
        // the first day undone.
        var result = await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host));

        Assert.False(result.Truncated);
        // FV/8 comes back again even though the narrower run already returned it.
        Assert.Equal(["FV/7/12/2026", "FV/8/12/2026"], result.Invoices.Select(invoice => invoice.InvoiceNumber).Order());
        var invoice = result.Invoices.Single(item => item.InvoiceNumber == "FV/7/12/2026");
        // KSeF number begins with the seller NIP and the issue date in yyyyMMdd form.
        Assert.StartsWith(SellerNip + "-20261210-", invoice.KsefNumber);
        // The hash is the Base64 SHA-256 of the exact file bytes that WriteInvoice produced.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(file))), invoice.InvoiceHash);
        // Gross total traced: 2 × 45.50 × 1.23 = 111.93, plus 1 × 12 × 1.08 = 12.96, gives 124.89,
        // the P_15 written into the file.
        Assert.Equal(("2026-12-10", "Hurtownia Części Sp. z o.o.", SellerNip, 124.89m), (invoice.IssueDateIso, invoice.SupplierName, invoice.SupplierNip, invoice.GrossTotal));
        // VAT strings "23" and "8" come back as decimal rates, and an empty Indeks stays an empty
        // code.
        Assert.Equal([("Bateria Li-Ion", "BAT-7", "szt.", 2m, 45.50m, 23m), ("Pasta termiczna", "", "op.", 1m, 12m, 8m)],
            invoice.DocumentItems.Select(line => (line.Name, line.Code, line.Unit, line.Quantity, line.NetPrice, line.VatRate)));
        Assert.Equal(5m, result.Invoices.Single(item => item.InvoiceNumber == "FV/8/12/2026").DocumentItems[0].NetPrice);
        // The import also stores the invoice in the purchase-invoice list.
        Assert.Contains(await host.GetOk<List<PurchaseInvoice>>("purchase-invoices"), item => item.KsefNumber == invoice.KsefNumber);
        var checkpoint = ReadCheckpoint(host);
        // After a full run the checkpoint is complete through the last requested day and no longer
        // in progress.
        Assert.Equal(("2026-12-11", false), (checkpoint.CompletedThroughIso, checkpoint.InProgress));

        // The same range again reports AlreadyCurrent and returns nothing.
        var again = await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host));
        Assert.True(again.AlreadyCurrent);
        Assert.Empty(again.Invoices);
        // An end date after today is refused with 400.
        await TestHost.ReadError(await Import(host, to: DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task ChosenLinesGoIntoStockAndASecondTakeAddsOnlyTheRest()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        WriteInvoice("FV/3/12/2026", "2026-12-11", BuyerNip, ("Złącze USB-C", "USBC-1", "szt.", 4m, 9m, "23"), ("Głośnik", "GL-2", "szt.", 1m, 30m, "23"));
        var invoice = Assert.Single((await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host))).Invoices);
        // Builds a save body that copies the imported invoice's header and carries only the chosen
        // lines, marked with source "ksef".
        object Take(params PurchaseInvoiceLine[] lines) => new
        {
            invoice.InvoiceNumber, invoice.KsefNumber, invoice.InvoiceHash, invoice.KsefEnvironment, invoice.IssueDateIso,
            invoice.SupplierName, invoice.SupplierNip, invoice.GrossTotal, Source = "ksef", Items = lines
        };

        // The first save takes only the first line.
        var first = await host.PostOk<PurchaseInvoiceSaveResponse>("purchase-invoices/save", Take(invoice.DocumentItems[0]));
        // The second save sends both lines; its LineCount of 1 shows the line already taken is
        // skipped.
        var second = await host.PostOk<PurchaseInvoiceSaveResponse>("purchase-invoices/save", Take([.. invoice.DocumentItems]));
        // A third save with both lines has nothing left to add and is refused.
        await TestHost.ReadError(await host.Post("purchase-invoices/save", Take([.. invoice.DocumentItems])), HttpStatusCode.BadRequest);

        Assert.Equal((1, 1), (first.LineCount, second.LineCount));
        var stock = await host.GetOk<List<JsonElement>>("inventory");
        // Stock holds each line's quantity once, 4 and 1, although the first line was sent twice.
        Assert.Equal([("GL-2", 1m), ("USBC-1", 4m)], stock.Select(item => (item.GetProperty("code").GetString(), item.GetProperty("quantity").GetDecimal())).Order());
    }

    [Fact]
    public async Task ImportedInvoiceShowsItsVerificationQrCode()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        var file = WriteInvoice("FV/5/12/2026", "2026-12-11", BuyerNip, ("Obudowa", "OB-5", "szt.", 1m, 40m, "23"));
        var invoice = Assert.Single((await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host))).Invoices);

        var qr = await host.GetOk<KsefQrResponse>("ksef/qr?invoiceId=" + invoice.Id);

        // Base64url form of the file hash: padding removed, '+' becomes '-' and '/' becomes '_'.
        var hash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(file))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The link path holds the seller NIP, the issue date as dd-MM-yyyy and that hash.
        Assert.Equal($"https://qr-test.ksef.mf.gov.pl/invoice/{SellerNip}/11-12-2026/{hash}", qr.Url);
        // Cuts off the data-URL prefix and checks the first four bytes are the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Convert.FromBase64String(qr.ImageDataUrl["data:image/png;base64,".Length..])[..4]);
    }

    [Fact]
    public async Task RateLimitAnswersTooManyRequestsAndBlocksTheNextStartUntilTheWaitPasses()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        WriteInvoice("FV/2/12/2026", "2026-12-10", BuyerNip, ("Kabel", "K-2", "szt.", 1m, 10m, "23"));
        // The server is set to answer with a rate limit and a two-second retry wait.
        _stub.RetryAfterSeconds = 2;
        _stub.RateLimited = true;

        // The 429 message quotes the wait in seconds.
        Assert.Contains("2 sek.", await TestHost.ReadError(await Import(host), HttpStatusCode.TooManyRequests));
        _stub.RateLimited = false;
        // The server is no longer limiting, yet the app still answers 429 because it remembers the
        // wait.
        Assert.Contains("nadal ogranicza", await TestHost.ReadError(await Import(host), HttpStatusCode.TooManyRequests));
        // 2.2 s is just past the two-second wait, so the next import goes through.
        await Task.Delay(2200);

        Assert.Single((await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host))).Invoices);
    }

    [Fact]
    public async Task WrongTokenAndUserWithoutStockRightsAreRefused()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        WriteInvoice("FV/4/12/2026", "2026-12-10", BuyerNip, ("Kabel", "K-4", "szt.", 1m, 10m, "23"));
        // A non-admin user from LoginAsNewUser, given no stock rights.
        var clerk = await host.LoginAsNewUser("jan");

        // The server rejects the token; the app answers 403 with a message containing "odrzucił".
        Assert.Contains("odrzucił", await TestHost.ReadError(await Import(host, token: "zly-token"), HttpStatusCode.Forbidden));
        // Even with the valid token this user is refused.
        await TestHost.ReadError(await Import(host, client: clerk), HttpStatusCode.Forbidden);
        // Neither refused attempt stored a purchase invoice.
        Assert.Empty(await host.GetOk<List<PurchaseInvoice>>("purchase-invoices"));
    }

    [Fact]
    public async Task BatchPastTheBoundIsTruncatedAndTheNextCallFinishesIt()
    {
        using var host = new TestHost();
        await host.RegisterAdmin();
        // Exactly MaxInvoicesPerCall invoices on the first day, plus one more on the next day, so
        // the batch overflows by one.
        for (var number = 1; number <= KsefClient.MaxInvoicesPerCall; number++)
        {
            WriteInvoice($"FV/{number}/A", "2026-12-10", BuyerNip, ("Śrubka", "S-1", "szt.", 1m, 1m, "23"));
        }

        WriteInvoice("FV/1/B", "2026-12-11", BuyerNip, ("Śrubka", "S-1", "szt.", 1m, 1m, "23"));

        var first = await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host));
        // The first call stops at the bound and reports Truncated.
        Assert.Equal((true, KsefClient.MaxInvoicesPerCall), (first.Truncated, first.Invoices.Count));
        // The checkpoint shows the first day as done and InProgress as true.
        Assert.Equal(("2026-12-10", true), (ReadCheckpoint(host).CompletedThroughIso, ReadCheckpoint(host).InProgress));

        var second = await TestHost.ReadOk<KsefInvoiceImportResult>(await Import(host));
        // The follow-up call returns only the invoice that was left over.
        Assert.Equal((false, "FV/1/B"), (second.Truncated, Assert.Single(second.Invoices).InvoiceNumber));
    }

    /// <summary>
    /// Defaults to token authentication with an empty start date and the second test day as the
    /// end; the client parameter lets another user make the call.
    /// </summary>
    private static Task<HttpResponseMessage> Import(TestHost host, string authentication = "token", string token = Token, HttpClient? client = null, string from = "", string to = "2026-12-11")
    {
        // The token is sent only for token authentication; the environment is TEST and the scope
        // is "current".
        return host.Post("ksef/import", new KsefInvoiceImportRequest(BuyerNip, authentication == "token" ? token : string.Empty, "TEST", from, to, authentication, "current"), client);
    }

    private static KsefInvoiceSyncCheckpoint ReadCheckpoint(TestHost host)
    {
        // The checkpoint file lives under the database's _system folder.
        var path = Path.Combine(host.Database.DatabaseRoot, "_system", "ksef-invoice-sync.json");
        // Checkpoints are keyed as NIP|ENVIRONMENT|SCOPE in upper case; the request sent "current"
        // and the key holds CURRENT.
        return JsonSerializer.Deserialize<Dictionary<string, KsefInvoiceSyncCheckpoint>>(File.ReadAllText(path), TestHost.Json)![BuyerNip + "|TEST|CURRENT"];
    }

    private string WriteInvoice(string number, string issueDate, string buyerNip, params (string Name, string Code, string Unit, decimal Quantity, decimal NetPrice, string Vat)[] lines)
    {
        // FormattableString.Invariant writes decimals with '.' whatever the current culture, and
        // rows are numbered from 1 in NrWierszaFa.
        var rows = string.Concat(lines.Select((line, index) => FormattableString.Invariant(
            $"<FaWiersz><NrWierszaFa>{index + 1}</NrWierszaFa><P_7>{line.Name}</P_7><Indeks>{line.Code}</Indeks><P_8A>{line.Unit}</P_8A><P_8B>{line.Quantity}</P_8B><P_9A>{line.NetPrice}</P_9A><P_12>{line.Vat}</P_12></FaWiersz>")));
        // Each line's gross is rounded to 2 places before summing, e.g. 3 × 5 × 1.23 = 18.45.
        var gross = lines.Sum(line => Math.Round(line.Quantity * line.NetPrice * (1 + decimal.Parse(line.Vat, CultureInfo.InvariantCulture) / 100m), 2)).ToString(CultureInfo.InvariantCulture);
        // '/' becomes '_' so the number forms a valid file name: FV/7/12/2026 gives
        // FV_7_12_2026.xml.
        var path = Path.Combine(_folder, number.Replace('/', '_') + ".xml");
        File.WriteAllText(path, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
              <Naglowek><KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</KodFormularza></Naglowek>
              <Podmiot1><DaneIdentyfikacyjne><NIP>{SellerNip}</NIP><Nazwa>Hurtownia Części Sp. z o.o.</Nazwa></DaneIdentyfikacyjne></Podmiot1>
              <Podmiot2><DaneIdentyfikacyjne><NIP>{buyerNip}</NIP><Nazwa>Serwis Testowy</Nazwa></DaneIdentyfikacyjne></Podmiot2>
              <Fa><KodWaluty>PLN</KodWaluty><P_1>{issueDate}</P_1><P_2>{number}</P_2><P_15>{gross}</P_15>{rows}</Fa>
            </Faktura>
            """);
        // The path is returned so tests can hash or rewrite the exact file.
        return path;
    }
}
