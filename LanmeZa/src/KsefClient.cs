using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using QRCoder;

namespace LanmeZa;

/// <summary>
/// The verification link (KOD I) of a KSeF invoice and its QR code as a PNG data URL.
/// </summary>
internal sealed record KsefQrResponse(string Url, string ImageDataUrl, string KsefNumber);

/// <summary>
/// Fetches purchase invoices from KSeF 2.0: authenticates with the KSeF token or the saved
/// certificate, asks day by day from the sync checkpoint for the invoices where the company is the
/// buyer (Subject2), downloads each invoice's XML and records it as a received purchase invoice.
/// The API address of each environment can be replaced with DORTATIA_KSEF_URL_PROD/_DEMO/_TEST.
/// </summary>
internal sealed class KsefClient
{
    /// <summary>
    /// A call stops after the day on which it reached this many invoices, or after this many days,
    /// and says Truncated; the checkpoint lets the next call go on from the following day.
    /// </summary>
    public const int MaxInvoicesPerCall = 50;
    public const int MaxDaysPerCall = 92;
    /// <summary>
    /// Rows asked for per metadata page; FetchDayAsync keeps raising the page offset while the
    /// reply says hasMore.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Used when a 429 carries no usable Retry-After, both in the message shown to the user and in
    /// the wait stored with the checkpoint.
    /// </summary>
    private static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromMinutes(1);

    private static readonly Dictionary<string, (string Api, string Qr)> Addresses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PROD"] = ("https://api.ksef.mf.gov.pl/v2/", "https://qr.ksef.mf.gov.pl"),
        ["DEMO"] = ("https://api-demo.ksef.mf.gov.pl/v2/", "https://qr-demo.ksef.mf.gov.pl"),
        ["TEST"] = ("https://api-test.ksef.mf.gov.pl/v2/", "https://qr-test.ksef.mf.gov.pl")
    };

    private readonly DatabaseService _databaseService;

    public KsefClient(DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// A non-blank environment variable wins over the table. The trailing slash matters because a
    /// relative path such as "auth/challenge" would replace a last segment "v2" rather than extend
    /// it. With no override, an environment missing from Addresses throws from the dictionary
    /// lookup.
    /// </summary>
    public static Uri GetBaseAddress(string environment)
    {
        var configured = Environment.GetEnvironmentVariable("DORTATIA_KSEF_URL_" + environment.ToUpperInvariant());
        var address = string.IsNullOrWhiteSpace(configured) ? Addresses[environment].Api : configured.Trim();
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }

    public async Task<KsefInvoiceImportResult> ImportAsync(KsefInvoiceImportRequest request, UserSummary currentUser)
    {
        // Keeps only the digits, so a NIP written with dashes or spaces still passes, and any
        // other count than 10 is refused.
        var nip = new string((request.Nip ?? string.Empty).Where(char.IsDigit).ToArray());
        if (nip.Length != 10)
        {
            throw new ArgumentException("Podaj 10-cyfrowy NIP firmy.");
        }

        // A blank environment means PROD; the upper-cased name is used later for both the
        // checkpoint and the address lookup.
        var environment = string.IsNullOrWhiteSpace(request.Environment) ? "PROD" : request.Environment.Trim().ToUpperInvariant();
        if (!Addresses.ContainsKey(environment))
        {
            throw new ArgumentException("Wybierz środowisko KSeF: PROD, DEMO albo TEST.");
        }

        // Null or blank selects the token; any word other than token or certificate throws
        // ArgumentException, which the server answers with 400.
        var useCertificate = (request.AuthenticationMode ?? "token").Trim().ToLowerInvariant() switch
        {
            "" or "token" => false,
            "certificate" => true,
            _ => throw new ArgumentException("Wybierz uwierzytelnianie tokenem KSeF albo certyfikatem.")
        };
        // The mode is handed to every checkpoint call below, so a run only reads and moves
        // progress recorded under the same mode.
        var syncMode = (request.SyncMode ?? "current").Trim().ToLowerInvariant() switch
        {
            "" or "current" => "current",
            "history" => "history",
            _ => throw new ArgumentException("Wybierz pobieranie bieżące albo całej historii.")
        };
        // The token is only required when no certificate is used.
        if (!useCertificate && string.IsNullOrWhiteSpace(request.KsefToken))
        {
            throw new ArgumentException("Podaj token KSeF.");
        }

        // A blank end date means today; a blank start date stays null.
        var to = string.IsNullOrWhiteSpace(request.To) ? DateOnly.FromDateTime(DateTime.Today) : ParseDate(request.To, "końcową");
        DateOnly? from = string.IsNullOrWhiteSpace(request.From) ? null : ParseDate(request.From, "początkową");
        // Comparing a null From gives false, so only a start date that was actually given can fail
        // here.
        if (from > to)
        {
            throw new ArgumentException("Data początkowa nie może być późniejsza niż data końcowa.");
        }

        // A day after today cannot be complete yet, and the checkpoint never moves back.
        if (to > DateOnly.FromDateTime(DateTime.Today))
        {
            throw new ArgumentException("Data końcowa nie może być późniejsza niż dzisiejsza.");
        }

        // The certificate is read before the checkpoint is started, so a missing one leaves no run behind.
        using var certificate = useCertificate ? _databaseService.LoadKsefCertificate() : null;
        var start = _databaseService.BeginKsefInvoiceSync(nip, environment, to, syncMode);
        // When DatabaseService decides there is nothing to fetch, no HTTP call is made and the
        // result says AlreadyCurrent.
        if (!start.ShouldFetch)
        {
            return new KsefInvoiceImportResult([], false, AlreadyCurrent: true);
        }

        // The checkpoint decides where the walk starts; in "current" mode a later date from the
        // form skips the days before it. Such a run records no progress, so the skipped days are
        // still fetched later, and it takes its days (at most 30) in one call.
        var day = DateOnly.ParseExact(start.Checkpoint.NextFromIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Also false when From is null. Example: checkpoint day is the 1st, From the 10th, To the
        // 15th; the walk covers the 10th to the 15th, never calls AdvanceKsefInvoiceSync and
        // ignores the invoice cap, so only the day cap can cut it short.
        var skipping = syncMode == "current" && from > day;
        if (skipping)
        {
            day = from!.Value;
        }

        // One client per import, disposed at the end. A request that passes the 60-second timeout
        // surfaces as TaskCanceledException, which SendAsync turns into the connection message.
        using var http = new HttpClient { BaseAddress = GetBaseAddress(environment), Timeout = TimeSpan.FromSeconds(60) };
        try
        {
            // Authentication happens once per import, and the token serves every day fetched
            // below.
            var accessToken = await AuthenticateAsync(http, nip, request.KsefToken ?? string.Empty, certificate);
            var received = new List<PurchaseInvoice>();
            // When the checkpoint is already past To, the loop never runs; the checkpoint is still
            // set to To, after authentication has succeeded.
            if (day > to)
            {
                _databaseService.AdvanceKsefInvoiceSync(nip, environment, to, syncMode);
            }

            // days counts the days fetched in this call, not the distance from the checkpoint.
            for (var days = 0; day <= to; day = day.AddDays(1), days++)
            {
                // Checked before a day is fetched, so a day is never split. Example: 48 invoices
                // so far and a day with 10 gives 58, and the call returns Truncated before the
                // next day. The day cap ends the call after 92 fetched days in either mode.
                if (days >= MaxDaysPerCall || (received.Count >= MaxInvoicesPerCall && !skipping))
                {
                    return new KsefInvoiceImportResult(received, true);
                }

                // FetchDayAsync returns only after the whole day is downloaded, so a failure
                // part-way records nothing for that day and leaves the checkpoint on the day
                // before.
                received.AddRange(_databaseService.RecordReceivedKsefInvoices(await FetchDayAsync(http, accessToken, day, environment), currentUser));
                if (!skipping)
                {
                    // Advanced only after the day is recorded, so the checkpoint never covers a
                    // day whose invoices were not saved.
                    _databaseService.AdvanceKsefInvoiceSync(nip, environment, day, syncMode);
                }
            }

            // Every day up to To was fetched, so the result is not truncated.
            return new KsefInvoiceImportResult(received, false);
        }
        catch (KsefRateLimitException ex)
        {
            // The wait is kept with the checkpoint, so the next start is refused until it passes.
            _databaseService.SetKsefInvoiceSyncRetryAfter(nip, environment, ex.RetryAfter ?? DefaultRetryAfter, syncMode);
            // Rethrown so the server answers 429 with the wait in the message.
            throw;
        }
    }

    /// <summary>
    /// KOD I: {qr address}/invoice/{seller NIP}/{DD-MM-YYYY}/{SHA-256 of the invoice XML in Base64URL}.
    /// </summary>
    public static KsefQrResponse BuildQr(PurchaseInvoice invoice)
    {
        // Only an invoice stored with Source "ksef" carries the hash and seller data needed for
        // the link.
        if (!string.Equals(invoice.Source, "ksef", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Kod QR KSeF ma tylko faktura pobrana z KSeF.");
        }

        // The seller NIP, reduced to digits like the buyer NIP in ImportAsync.
        var nip = new string((invoice.SupplierNip ?? string.Empty).Where(char.IsDigit).ToArray());
        // DecodeHash accepts hex or Base64/Base64URL and gives null unless the result is exactly
        // 32 bytes.
        var hash = DecodeHash(invoice.InvoiceHash);
        if (nip.Length != 10 || hash is null
            || !DateTime.TryParse(invoice.IssueDateIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var issueDate))
        {
            throw new ArgumentException("Faktura nie ma kompletnych danych do kodu QR (NIP sprzedawcy, data wystawienia, skrót). Pobierz ją ponownie z KSeF.");
        }

        // A missing or unknown stored environment falls back to the PROD QR address.
        var environment = Addresses.ContainsKey(invoice.KsefEnvironment ?? string.Empty) ? invoice.KsefEnvironment! : "PROD";
        // The date is written as day, month and year joined by dashes. The hash becomes Base64URL
        // without padding: '+' turns to '-', '/' to '_', and trailing '=' is dropped, so 32 bytes
        // give 43 characters.
        var url = $"{Addresses[environment].Qr}/invoice/{nip}/{issueDate:dd-MM-yyyy}/{Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
        using var generator = new QRCodeGenerator();
        // QRCoder error-correction level M; GetGraphic(5) draws each module 5 pixels wide.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(5);
        // The PNG goes back as a data URL, so the page can show it without another request.
        return new KsefQrResponse(url, "data:image/png;base64," + Convert.ToBase64String(png), invoice.KsefNumber);
    }

    /// <summary>
    /// Challenge, then a token or XAdES start, then status polling, then redeem. The
    /// authenticationToken from the start call is the bearer for polling and redeem, and only the
    /// redeemed accessToken is returned.
    /// </summary>
    private static async Task<string> AuthenticateAsync(HttpClient http, string nip, string token, X509Certificate2? certificate)
    {
        var challenge = await SendJsonAsync(http, HttpMethod.Post, "auth/challenge", JsonContent(new JsonObject()));
        // Without a challenge neither way of starting can be built, so the flow stops here.
        var challengeText = (string?)challenge["challenge"] ?? throw new InvalidOperationException("KSeF nie wydał wyzwania uwierzytelniania.");
        JsonNode started;
        if (certificate is null)
        {
            // The token travels as RSA-OAEP-SHA256 of "token|timestampMs" under KSeF's public key.
            var timestampMs = challenge["timestampMs"] is JsonNode milliseconds
                ? (long)milliseconds
                : DateTimeOffset.Parse((string?)challenge["timestamp"] ?? string.Empty, CultureInfo.InvariantCulture).ToUnixTimeMilliseconds();
            // The keys are fetched on every token authentication; the first certificate whose
            // usage list names KsefTokenEncryption is taken.
            var keys = await SendJsonAsync(http, HttpMethod.Get, "security/public-key-certificates", null);
            var key = keys.AsArray().FirstOrDefault(item => item?["usage"]?.AsArray().Any(usage => (string?)usage == "KsefTokenEncryption") == true)
                ?? throw new InvalidOperationException("KSeF nie podał klucza do szyfrowania tokenu.");
            // The certificate field is Base64 of the certificate bytes; the RSA public key inside
            // it does the encryption.
            using var keyCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string?)key["certificate"] ?? string.Empty));
            using var rsa = keyCertificate.GetRSAPublicKey() ?? throw new InvalidOperationException("KSeF podał klucz innego typu niż RSA.");
            // The token is trimmed before joining it with the challenge timestamp in milliseconds.
            var encryptedToken = rsa.Encrypt(Encoding.UTF8.GetBytes($"{token.Trim()}|{timestampMs}"), RSAEncryptionPadding.OaepSHA256);
            started = await SendJsonAsync(http, HttpMethod.Post, "auth/ksef-token", JsonContent(new JsonObject
            {
                ["challenge"] = challengeText,
                ["contextIdentifier"] = new JsonObject { ["type"] = "Nip", ["value"] = nip },
                ["encryptedToken"] = Convert.ToBase64String(encryptedToken)
            }));
        }
        else
        {
            // The XML from KsefXadesSigner is sent as is, with the application/xml content type
            // instead of JSON.
            var signed = KsefXadesSigner.BuildSignedAuthRequest(challengeText, nip, certificate);
            started = await SendJsonAsync(http, HttpMethod.Post, "auth/xades-signature", new StringContent(signed, Encoding.UTF8, "application/xml"));
        }

        // Missing fields become empty strings and are not checked here; the status request below
        // then fails in SendAsync or with a refusal.
        var referenceNumber = (string?)started["referenceNumber"] ?? string.Empty;
        var authenticationToken = (string?)started["authenticationToken"]?["token"] ?? string.Empty;
        // The operation runs on KSeF's side: 100 means in progress, 200 success, anything else a refusal.
        for (var attempt = 0; ; attempt++)
        {
            var status = await SendJsonAsync(http, HttpMethod.Get, "auth/" + Uri.EscapeDataString(referenceNumber), null, authenticationToken);
            // A reply without a code reads as 0 and is treated as a refusal.
            var code = (int?)status["status"]?["code"] ?? 0;
            if (code == 200)
            {
                break;
            }

            if (code != 100)
            {
                throw new UnauthorizedAccessException($"KSeF odrzucił uwierzytelnienie: {(string?)status["status"]?["description"]}. Sprawdź NIP, token albo certyfikat.");
            }

            // At most 31 status reads with one second between them, so roughly half a minute plus
            // request time before giving up.
            if (attempt >= 30)
            {
                throw new InvalidOperationException("KSeF nie zakończył uwierzytelniania w oczekiwanym czasie. Spróbuj ponownie.");
            }

            await Task.Delay(1000);
        }

        // Redeem is a POST with no body; the bearer alone identifies the operation.
        var redeemed = await SendJsonAsync(http, HttpMethod.Post, "auth/token/redeem", null, authenticationToken);
        return (string?)redeemed["accessToken"]?["token"] ?? throw new InvalidOperationException("KSeF nie wydał tokenu dostępu.");
    }

    /// <summary>
    /// Returns every invoice issued on one day, from 00:00:00 to 23:59:59 in UTC, where the company
    /// is Subject2. Pages are read until hasMore is not true.
    /// </summary>
    private static async Task<List<PurchaseInvoice>> FetchDayAsync(HttpClient http, string accessToken, DateOnly day, string environment)
    {
        var invoices = new List<PurchaseInvoice>();
        for (var page = 0; ; page++)
        {
            // pageOffset counts pages from 0, not rows.
            var result = await SendJsonAsync(http, HttpMethod.Post, $"invoices/query/metadata?pageOffset={page}&pageSize={PageSize}", JsonContent(new JsonObject
            {
                ["subjectType"] = "Subject2",
                ["dateRange"] = new JsonObject
                {
                    ["dateType"] = "Issue",
                    ["from"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00Z",
                    ["to"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:59Z"
                }
            }), accessToken);
            // A reply without an invoices array counts as an empty page.
            foreach (var item in result["invoices"]?.AsArray() ?? [])
            {
                var ksefNumber = (string?)item?["ksefNumber"] ?? string.Empty;
                // Each invoice is downloaded by its KSeF number, and the raw bytes are kept so
                // that ReadInvoice hashes exactly what was received.
                using var message = new HttpRequestMessage(HttpMethod.Get, "invoices/ksef/" + Uri.EscapeDataString(ksefNumber));
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await SendAsync(http, message);
                invoices.Add(ReadInvoice(await response.Content.ReadAsByteArrayAsync(), ksefNumber, environment));
            }

            // A missing hasMore counts as false and ends the day.
            if ((bool?)result["hasMore"] != true)
            {
                return invoices;
            }
        }
    }

    /// <summary>
    /// Reads an FA(3) invoice by element names, whatever its namespace version; the hash is
    /// SHA-256 of the XML bytes as received, in Base64.
    /// </summary>
    private static PurchaseInvoice ReadInvoice(byte[] bytes, string ksefNumber, string environment)
    {
        // An invoice whose XML cannot be parsed fails the whole day, because FetchDayAsync
        // rethrows and never returns a partial list.
        XDocument document;
        try
        {
            using var stream = new MemoryStream(bytes);
            document = XDocument.Load(stream);
        }
        catch (XmlException)
        {
            throw new InvalidOperationException($"KSeF zwrócił nieczytelny plik faktury {ksefNumber}.");
        }

        // Matches by local name only and takes the first direct child of that name.
        static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(element => element.Name.LocalName == name);
        // Walks the path one child at a time; a missing element at any step yields an empty
        // string.
        static string Text(XElement? parent, params string[] path) => path.Aggregate(parent, Child)?.Value.Trim() ?? string.Empty;
        // Invariant culture, so a decimal comma does not parse; text that does not parse gives the
        // fallback, 0 unless stated.
        static decimal Number(string text, decimal fallback = 0m) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : fallback;
        // "zw", "np" and the like carry no tax; a line without P_12 keeps the usual 23%.
        static decimal Rate(XElement line) => Text(line, "P_12") is { Length: > 0 } rate ? Number(rate) : 23m;
        // A line priced gross only (P_9B) gets its net price from its net value (P_11) when the
        // file gives one, otherwise from the gross price and the VAT rate.
        static decimal NetPrice(XElement line) => Text(line, "P_9A") is { Length: > 0 } net ? Number(net)
            : Text(line, "P_11") is { Length: > 0 } value && Number(Text(line, "P_8B")) > 0 ? Math.Round(Number(value) / Number(Text(line, "P_8B")), 2)
            : Math.Round(Number(Text(line, "P_9B")) / (1 + Rate(line) / 100m), 2);
        // NetPrice worked: P_11 = 100 and P_8B = 4 give 25.00; with neither P_9A nor P_11, P_9B =
        // 123 at 23% gives 123 / 1.23 = 100.00.
        var root = document.Root;
        // With no Fa element, every field read from it is empty or 0 and Items is empty; nothing
        // is rejected.
        var fa = Child(root, "Fa");
        return new PurchaseInvoice
        {
            InvoiceNumber = Text(fa, "P_2"),
            KsefNumber = ksefNumber,
            InvoiceHash = Convert.ToBase64String(SHA256.HashData(bytes)),
            KsefEnvironment = environment,
            IssueDateIso = Text(fa, "P_1"),
            SupplierName = Text(root, "Podmiot1", "DaneIdentyfikacyjne", "Nazwa"),
            SupplierNip = Text(root, "Podmiot1", "DaneIdentyfikacyjne", "NIP"),
            GrossTotal = Number(Text(fa, "P_15")),
            Source = "ksef",
            Items = (fa?.Elements() ?? []).Where(element => element.Name.LocalName == "FaWiersz").Select(line => new PurchaseInvoiceLine
            {
                SourceLineId = Text(line, "NrWierszaFa"),
                Name = Text(line, "P_7"),
                Code = Text(line, "Indeks"),
                Unit = Text(line, "P_8A"),
                Quantity = Number(Text(line, "P_8B")),
                NetPrice = NetPrice(line),
                GrossPrice = Number(Text(line, "P_9B")),
                VatRate = Rate(line)
            }).ToList()
        };
    }

    /// <summary>
    /// Sends one request and parses the reply as JSON; a reply of JSON null becomes an empty
    /// object. The bearer header is added only when given.
    /// </summary>
    private static async Task<JsonNode> SendJsonAsync(HttpClient http, HttpMethod method, string path, HttpContent? content, string? bearer = null)
    {
        using var message = new HttpRequestMessage(method, path) { Content = content };
        if (bearer is not null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        using var response = await SendAsync(http, message);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync()) ?? new JsonObject();
    }

    /// <summary>
    /// 429 becomes KsefRateLimitException with the Retry-After wait; any other failure an error
    /// with KSeF's own description.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage message)
    {
        // On success the caller owns and disposes the response; on failure it is disposed here
        // before throwing.
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Connection errors and timeouts become one user-facing message, with the original
            // kept as the inner exception.
            throw new InvalidOperationException("Nie można połączyć się z KSeF. Sprawdź połączenie z internetem i spróbuj ponownie.", ex);
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Retry-After may be a number of seconds or a date; a date is turned into the time
                // left from now. If both are absent the wait is null, and the caller uses
                // DefaultRetryAfter.
                var retryAfter = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
                throw new KsefRateLimitException(
                    $"KSeF ogranicza liczbę żądań. Pobieranie będzie można wznowić za {DatabaseService.FormatKsefWait(retryAfter ?? DefaultRetryAfter)}. Zapisany postęp zostanie zachowany.",
                    retryAfter);
            }

            var text = await response.Content.ReadAsStringAsync();
            string? description = null;
            try
            {
                var error = JsonNode.Parse(text);
                // Prefers the first exceptionDescription of the error body, then
                // status.description; a body that is not JSON leaves both out and the reason
                // phrase is shown.
                description = (string?)error?["exception"]?["exceptionDetailList"]?[0]?["exceptionDescription"] ?? (string?)error?["status"]?["description"];
            }
            catch (System.Text.Json.JsonException)
            {
            }

            throw new InvalidOperationException($"KSeF odpowiedział błędem {(int)response.StatusCode}: {description ?? response.ReasonPhrase}");
        }
    }

    /// <summary>
    /// Serialises the node as UTF-8 JSON with the application/json content type.
    /// </summary>
    private static StringContent JsonContent(JsonNode value)
    {
        return new StringContent(value.ToJsonString(), Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Invariant culture; any time part is dropped. The label is only the Polish word placed in the
    /// error message.
    /// </summary>
    private static DateOnly ParseDate(string value, string label)
    {
        return DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? DateOnly.FromDateTime(date)
            : throw new ArgumentException($"Podaj prawidłową datę {label}.");
    }

    /// <summary>
    /// Gives the 32 bytes of a SHA-256 hash stored in either text form, or null when the text is
    /// blank, malformed or the wrong length.
    /// </summary>
    private static byte[]? DecodeHash(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        try
        {
            // Exactly 64 hex characters are read as hex. Otherwise Base64URL characters are mapped
            // back and padded to a multiple of 4: 43 characters get one '=' because (4 − 43 % 4) %
            // 4 = 1.
            var bytes = text.Length == 64 && text.All(Uri.IsHexDigit)
                ? Convert.FromHexString(text)
                : Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4));
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
