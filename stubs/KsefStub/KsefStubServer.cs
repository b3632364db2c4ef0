// A stand-in for KSeF 2.0 (Krajowy System e-Faktur), for tests and local runs only; it is not the
// real system. It answers the calls Sydelin's KsefClient makes: challenges, KSeF token and XAdES
// authentication, the buyer's invoice metadata by issue date and the invoice XML, all worked out
// from the XML files of a folder, with a rate limit that a run can switch on.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace KsefStub;

/// <summary>
/// Serves http://127.0.0.1:{port}/v2/ with the company (Nip) and KSeF token it is given; every
/// invoice file (FA(3)-like XML) in InvoicesFolder is one invoice, read again on each call.
/// </summary>
public sealed class KsefStubServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly RSA _tokenKey = RSA.Create(2048);
    private readonly byte[] _tokenCertificate;
    private readonly ConcurrentDictionary<string, long> _challenges = new();
    private readonly ConcurrentDictionary<string, AuthOperation> _operations = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();

    public KsefStubServer(string token, string nip, string invoicesFolder, int port = 0)
    {
        Token = token;
        Nip = nip;
        InvoicesFolder = invoicesFolder;
        var request = new CertificateRequest("CN=KSeF stand-in, O=Sydelin tests", _tokenKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _tokenCertificate = certificate.Export(X509ContentType.Cert);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        // Plain HTTP on the loopback address only, whereas the real KSeF service is reached over
        // HTTPS.
        BaseAddress = new Uri($"http://127.0.0.1:{port}/v2/");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public string Token { get; set; }
    public string Nip { get; set; }
    public string InvoicesFolder { get; set; }
    /// <summary>While on, every call is answered 429 with Retry-After: RetryAfterSeconds.</summary>
    public bool RateLimited { get; set; }
    public int RetryAfterSeconds { get; set; } = 60;
    public Uri BaseAddress { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        _listener.Close();
        _tokenKey.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            // While the switch is on, every request is refused, whatever its route or how many
            // came before, whereas the real service refuses only calls that go over its limits.
            if (RateLimited)
            {
                response.Headers["Retry-After"] = RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
                WriteJson(response, 429, new { status = new { code = 429, description = "Too Many Requests", details = new[] { $"Przekroczono limit żądań. Spróbuj ponownie za {RetryAfterSeconds} s." } } });
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            if (!path.StartsWith("/v2/", StringComparison.Ordinal))
            {
                throw new StubError(404, "Nieznany adres.");
            }

            var route = Uri.UnescapeDataString(path["/v2/".Length..].TrimEnd('/'));
            var method = context.Request.HttpMethod;
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            var bearer = (context.Request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty, StringComparison.Ordinal).Trim();
            if (method == "POST" && route == "auth/challenge")
            {
                WriteJson(response, 200, IssueChallenge());
            }
            else if (method == "GET" && route == "security/public-key-certificates")
            {
                WriteJson(response, 200, new[]
                {
                    new { certificate = Convert.ToBase64String(_tokenCertificate), validFrom = DateTimeOffset.UtcNow.AddDays(-1), validTo = DateTimeOffset.UtcNow.AddYears(1), usage = new[] { "KsefTokenEncryption" } }
                });
            }
            else if (method == "POST" && route == "auth/ksef-token")
            {
                WriteJson(response, 202, AuthenticateWithToken(body));
            }
            else if (method == "POST" && route == "auth/xades-signature")
            {
                WriteJson(response, 202, AuthenticateWithSignature(body));
            }
            else if (method == "POST" && route == "auth/token/redeem")
            {
                WriteJson(response, 200, Redeem(bearer));
            }
            else if (method == "GET" && route.StartsWith("auth/", StringComparison.Ordinal))
            {
                var operation = FindOperation(bearer);
                if (operation.ReferenceNumber != route["auth/".Length..])
                {
                    throw new StubError(404, "Nie znaleziono operacji uwierzytelnienia.");
                }

                WriteJson(response, 200, new { startDate = operation.StartedAt, authenticationMethod = operation.Method, status = new { code = operation.Code, description = operation.Description } });
            }
            else if (method == "POST" && route == "invoices/query/metadata")
            {
                WriteJson(response, 200, QueryMetadata(FindContext(bearer), body, context.Request.QueryString["pageOffset"], context.Request.QueryString["pageSize"]));
            }
            else if (method == "GET" && route.StartsWith("invoices/ksef/", StringComparison.Ordinal))
            {
                var nip = FindContext(bearer);
                var invoice = LoadInvoices().FirstOrDefault(item => item.KsefNumber == route["invoices/ksef/".Length..] && (item.BuyerNip == nip || item.SellerNip == nip))
                    ?? throw new StubError(404, "Nie znaleziono faktury o podanym numerze KSeF.");
                response.StatusCode = 200;
                response.ContentType = "application/xml";
                response.Headers["x-ms-meta-hash"] = invoice.Hash;
                response.OutputStream.Write(invoice.Bytes);
                response.Close();
            }
            else
            {
                throw new StubError(404, "Nieznane polecenie.");
            }
        }
        catch (StubError ex)
        {
            WriteJson(response, ex.StatusCode, new { exception = new { exceptionDetailList = new[] { new { exceptionCode = ex.StatusCode * 100, exceptionDescription = ex.Message } } } });
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away; nothing is left to answer.
        }
    }

    private object IssueChallenge()
    {
        var now = DateTimeOffset.UtcNow;
        var challenge = $"{now:yyyyMMdd}-CR-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(1))}";
        _challenges[challenge] = now.ToUnixTimeMilliseconds();
        return new { challenge, timestamp = now.ToString("O", CultureInfo.InvariantCulture), timestampMs = now.ToUnixTimeMilliseconds() };
    }

    /// <summary>A challenge is single-use and valid for 10 minutes; its issue time is returned.</summary>
    private long TakeChallenge(string? challenge)
    {
        if (challenge is null || !_challenges.TryRemove(challenge, out var issuedMs) || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - issuedMs > 600_000)
        {
            throw new StubError(400, "Nieznane, wykorzystane albo przeterminowane wyzwanie.");
        }

        return issuedMs;
    }

    private object AuthenticateWithToken(string body)
    {
        var request = ParseJson(body);
        var issuedMs = TakeChallenge((string?)request["challenge"]);
        var contextType = (string?)request["contextIdentifier"]?["type"];
        var nip = (string?)request["contextIdentifier"]?["value"] ?? string.Empty;
        string plain;
        try
        {
            plain = Encoding.UTF8.GetString(_tokenKey.Decrypt(Convert.FromBase64String((string?)request["encryptedToken"] ?? string.Empty), RSAEncryptionPadding.OaepSHA256));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new StubError(400, "Nie można odszyfrować tokenu KSeF.");
        }

        var valid = contextType == "Nip" && nip == Nip && plain == $"{Token}|{issuedMs}";
        return StartOperation(nip, "Token", valid ? 200 : 450, valid ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu");
    }

    private object AuthenticateWithSignature(string body)
    {
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try
        {
            document.LoadXml(body);
        }
        catch (XmlException)
        {
            throw new StubError(400, "Nieprawidłowy dokument XML.");
        }

        var names = new XmlNamespaceManager(document.NameTable);
        names.AddNamespace("a", "http://ksef.mf.gov.pl/auth/token/2.0");
        names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        TakeChallenge(document.SelectSingleNode("/a:AuthTokenRequest/a:Challenge", names)?.InnerText);
        var nip = document.SelectSingleNode("/a:AuthTokenRequest/a:ContextIdentifier/a:Nip", names)?.InnerText ?? string.Empty;
        var signature = document.SelectSingleNode("/a:AuthTokenRequest/ds:Signature", names) as XmlElement
            ?? throw new StubError(400, "Brak podpisu XAdES.");
        var valid = VerifySignature(document, signature) && nip == Nip;
        return StartOperation(nip, "QualifiedSeal", valid ? 200 : 460, valid ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego podpisu lub certyfikatu");
    }

    /// <summary>
    /// The signature must cover the whole document (reference URI "") and verify, with all its
    /// references, against the certificate it carries, which must be within its validity dates.
    /// </summary>
    private static bool VerifySignature(XmlDocument document, XmlElement signature)
    {
        // SignedXml knows no ecdsa-sha256 of its own; it is added unless the process has one.
        if (CryptoConfig.CreateFromName(EcdsaSha256Description.Algorithm) is null)
        {
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha256Description), EcdsaSha256Description.Algorithm);
        }

        try
        {
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signature);
            var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates!.OfType<X509Certificate2>()).FirstOrDefault();
            return certificate is not null
                && certificate.NotBefore <= DateTime.Now && certificate.NotAfter >= DateTime.Now
                && signedXml.SignedInfo!.References.OfType<Reference>().Any(reference => reference.Uri == string.Empty)
                && signedXml.CheckSignature(certificate, true);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private object StartOperation(string nip, string method, int code, string description)
    {
        var operation = new AuthOperation($"{DateTime.UtcNow:yyyyMMdd}-AU-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(1))}",
            nip, method, code, description, DateTimeOffset.UtcNow);
        var authenticationToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _operations[authenticationToken] = operation;
        // The validUntil given here is never enforced: the token works until it is redeemed or the
        // server is disposed, whereas the real service rejects it after that time.
        return new { referenceNumber = operation.ReferenceNumber, authenticationToken = new { token = authenticationToken, validUntil = DateTimeOffset.UtcNow.AddMinutes(15) } };
    }

    private AuthOperation FindOperation(string bearer)
    {
        return _operations.TryGetValue(bearer, out var operation) ? operation : throw new StubError(401, "Brak ważnego tokenu uwierzytelniania.");
    }

    private object Redeem(string bearer)
    {
        var operation = FindOperation(bearer);
        if (operation.Code != 200 || !_operations.TryRemove(bearer, out _))
        {
            throw new StubError(400, "Uwierzytelnianie nie zakończyło się sukcesem albo token został już wykorzystany.");
        }

        var accessToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _accessTokens[accessToken] = operation.Nip;
        return new
        {
            accessToken = new { token = accessToken, validUntil = DateTimeOffset.UtcNow.AddMinutes(15) },
            refreshToken = new { token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), validUntil = DateTimeOffset.UtcNow.AddDays(7) }
        };
    }

    private string FindContext(string bearer)
    {
        return _accessTokens.TryGetValue(bearer, out var nip) ? nip : throw new StubError(401, "Brak ważnego tokenu dostępu.");
    }

    private object QueryMetadata(string nip, string body, string? pageOffsetText, string? pageSizeText)
    {
        var request = ParseJson(body);
        var subjectType = (string?)request["subjectType"];
        // Only Subject1 and Subject2 with dateType Issue are answered here, and anything else gets
        // 400. The real service also accepts other subject types, such as Subject3, and other date
        // types.
        if (subjectType is not ("Subject1" or "Subject2") || (string?)request["dateRange"]?["dateType"] != "Issue")
        {
            throw new StubError(400, "Atrapa obsługuje tylko subjectType Subject1/Subject2 i dateType Issue.");
        }

        if (!DateTimeOffset.TryParse((string?)request["dateRange"]?["from"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            || !DateTimeOffset.TryParse((string?)request["dateRange"]?["to"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
        {
            throw new StubError(400, "Podaj zakres dat from i to.");
        }

        var pageOffset = int.TryParse(pageOffsetText, out var offset) ? Math.Max(0, offset) : 0;
        var pageSize = int.TryParse(pageSizeText, out var size) ? Math.Clamp(size, 10, 250) : 10;
        var matching = LoadInvoices()
            .Where(invoice => (subjectType == "Subject2" ? invoice.BuyerNip : invoice.SellerNip) == nip
                && invoice.IssueDate >= DateOnly.FromDateTime(from.DateTime) && invoice.IssueDate <= DateOnly.FromDateTime(to.DateTime))
            .OrderBy(invoice => invoice.IssueDate).ThenBy(invoice => invoice.KsefNumber, StringComparer.Ordinal)
            .ToList();
        var page = matching.Skip(pageOffset * pageSize).Take(pageSize).Select(invoice => new
        {
            ksefNumber = invoice.KsefNumber,
            invoiceNumber = invoice.Number,
            issueDate = invoice.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            seller = new { nip = invoice.SellerNip, name = invoice.SellerName },
            buyer = new { identifier = new { type = "Nip", value = invoice.BuyerNip } },
            grossAmount = invoice.GrossAmount,
            currency = "PLN",
            invoiceHash = invoice.Hash,
            fileSize = invoice.Bytes.Length
        }).ToList();
        return new { hasMore = matching.Count > (pageOffset + 1) * pageSize, isTruncated = false, invoices = page };
    }

    /// <summary>
    /// The KSeF number is made up as the real one is shaped: seller NIP, issue date, 12 hex digits
    /// from the invoice hash and a 2-digit check sum.
    /// </summary>
    private List<StoredInvoice> LoadInvoices()
    {
        var invoices = new List<StoredInvoice>();
        foreach (var path in Directory.Exists(InvoicesFolder) ? Directory.GetFiles(InvoicesFolder, "*.xml") : [])
        {
            var bytes = File.ReadAllBytes(path);
            XDocument document;
            try
            {
                using var stream = new MemoryStream(bytes);
                document = XDocument.Load(stream);
            }
            catch (XmlException)
            {
                continue;
            }

            string Value(params string[] names) => names.Aggregate<string, XElement?>(document.Root, (element, name) => element?.Elements().FirstOrDefault(child => child.Name.LocalName == name))?.Value.Trim() ?? string.Empty;
            if (!DateOnly.TryParseExact(Value("Fa", "P_1"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var issueDate))
            {
                continue;
            }

            var hashBytes = SHA256.HashData(bytes);
            var sellerNip = Value("Podmiot1", "DaneIdentyfikacyjne", "NIP");
            var prefix = $"{sellerNip}-{issueDate:yyyyMMdd}-{Convert.ToHexString(hashBytes)[..12]}";
            var checkSum = Encoding.ASCII.GetBytes(prefix).Aggregate(0, (sum, value) => (sum + value) & 0xFF);
            invoices.Add(new StoredInvoice(bytes, Convert.ToBase64String(hashBytes), $"{prefix}-{checkSum:X2}", Value("Fa", "P_2"), issueDate,
                sellerNip, Value("Podmiot1", "DaneIdentyfikacyjne", "Nazwa"), Value("Podmiot2", "DaneIdentyfikacyjne", "NIP"),
                decimal.TryParse(Value("Fa", "P_15"), NumberStyles.Number, CultureInfo.InvariantCulture, out var gross) ? gross : 0m));
        }

        return invoices;
    }

    private static JsonNode ParseJson(string body)
    {
        try
        {
            return JsonNode.Parse(body) ?? throw new StubError(400, "Brak danych.");
        }
        catch (JsonException)
        {
            throw new StubError(400, "Nieprawidłowy JSON.");
        }
    }

    private static void WriteJson(HttpListenerResponse response, int statusCode, object value)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(value, Json));
        response.Close();
    }

    private sealed record AuthOperation(string ReferenceNumber, string Nip, string Method, int Code, string Description, DateTimeOffset StartedAt);

    private sealed record StoredInvoice(byte[] Bytes, string Hash, string KsefNumber, string Number, DateOnly IssueDate, string SellerNip, string SellerName, string BuyerNip, decimal GrossAmount);

    /// <summary>Verifies ecdsa-sha256 signatures (r||s, as XML-DSig has them) with the certificate's EC key.</summary>
    public sealed class EcdsaSha256Description : SignatureDescription
    {
        public const string Algorithm = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

        public EcdsaSha256Description() => KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;

        public override HashAlgorithm CreateDigest() => SHA256.Create();

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Deformatter((ECDsa)key);

        private sealed class Deformatter(ECDsa ecdsa) : AsymmetricSignatureDeformatter
        {
            public override void SetKey(AsymmetricAlgorithm key) { }

            public override void SetHashAlgorithm(string strName) { }

            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => ecdsa.VerifyHash(rgbHash, rgbSignature);
        }
    }

    private sealed class StubError(int statusCode, string message) : Exception(message)
    {
        public int StatusCode { get; } = statusCode;
    }
}
