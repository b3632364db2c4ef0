/*
 * Persists KSeF invoice-sync checkpoints, the KSeF authentication and offline certificate files,
 * purchase invoices received from KSeF, and KP/KW/WZ financial documents under the app data root.
 * Each method that reads or writes storage does a load, change and save cycle inside
 * lock(_syncRoot), so calls sharing that lock do not interleave. Sync checkpoints are keyed by the
 * digits of the NIP, the upper-cased environment and an optional "|CURRENT" suffix. A sibling
 * "|RATE_LIMIT" entry holds one retry deadline for both sync modes: SetKsefInvoiceSyncRetryAfter
 * sets it and AdvanceKsefInvoiceSync clears it. Certificate saving and loading both go through
 * CreateKsefCertificate, so stored files are the ones that opened together.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    /// <summary>
    /// Moves an existing checkpoint forward after a sync pass reached completedThrough. It never
    /// creates a checkpoint and never moves completion backwards. Example: if the target is day T
    /// and completedThrough is T-3, the checkpoint stays in progress with NextFromIso set to T-2; a
    /// later call with T or later finishes it.
    /// </summary>
    public void AdvanceKsefInvoiceSync(string nip, string environment, DateOnly completedThrough, string syncMode = "history")
    {
        // Only digits survive, so "12-34" becomes "1234"; a null NIP gives an empty string and a
        // key such as "|PROD".
        var normalizedNip = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        var normalizedEnvironment = string.IsNullOrWhiteSpace(environment) ? "PROD" : environment.Trim().ToUpperInvariant();
        // Any syncMode other than "current" (compared case-insensitively), including null, selects
        // the history key without a suffix.
        var key = string.Equals(syncMode, "current", StringComparison.OrdinalIgnoreCase)
            ? normalizedNip + "|" + normalizedEnvironment + "|CURRENT"
            : normalizedNip + "|" + normalizedEnvironment;
        lock (_syncRoot)
        {
            // A missing file or null result gives an empty dictionary, and the lookup below then
            // returns without writing anything.
            var checkpoints = LoadJson<Dictionary<string, KsefInvoiceSyncCheckpoint>>(_ksefInvoiceSyncPath)
                ?? new Dictionary<string, KsefInvoiceSyncCheckpoint>(StringComparer.OrdinalIgnoreCase);

            if (!checkpoints.TryGetValue(key, out var checkpoint))
            {
                return;
            }

            // Without a readable target date the pass cannot be judged finished or unfinished, so
            // the checkpoint is left untouched and nothing is saved.
            if (!DateOnly.TryParseExact(
                    checkpoint.TargetThroughIso,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var targetThrough))
            {
                return;
            }

            // Keeps completion monotonic: an earlier completedThrough is raised to the stored
            // value. An unreadable stored value is ignored, so the caller's date is taken as it
            // is.
            if (DateOnly.TryParseExact(
                    checkpoint.CompletedThroughIso,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var previouslyCompleted) &&
                completedThrough < previouslyCompleted)
            {
                completedThrough = previouslyCompleted;
            }

            checkpoint.CompletedThroughIso = completedThrough.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A successful advance clears this mode's retry deadline.
            checkpoint.RetryUntilUtcIso = string.Empty;
            // Reaching or passing the target ends the run: the in-progress flag and next start
            // date are cleared, and the finish time is stamped in UTC round-trip format.
            if (completedThrough >= targetThrough)
            {
                checkpoint.InProgress = false;
                checkpoint.NextFromIso = string.Empty;
                checkpoint.LastCompletedAtUtcIso = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                checkpoint.InProgress = true;
                // The next pass starts on the day after the last completed one.
                checkpoint.NextFromIso = completedThrough.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }

            // The rate-limit entry is shared by the history and current modes. It is cleared here
            // but only created by SetKsefInvoiceSyncRetryAfter.
            var rateLimitKey = normalizedNip + "|" + normalizedEnvironment + "|RATE_LIMIT";
            if (checkpoints.TryGetValue(rateLimitKey, out var rateLimit))
            {
                rateLimit.RetryUntilUtcIso = string.Empty;
            }

            // The whole dictionary is written back, including entries this call did not change.
            SaveJson(_ksefInvoiceSyncPath, checkpoints);
        }
    }

    /// <summary>
    /// Records a back-off deadline for one sync mode and mirrors it into the shared rate-limit
    /// entry. A zero or negative wait returns at once, without taking the lock or touching the
    /// file. As in AdvanceKsefInvoiceSync, a missing checkpoint means nothing is written.
    /// </summary>
    public void SetKsefInvoiceSyncRetryAfter(string nip, string environment, TimeSpan retryAfter, string syncMode = "history")
    {
        if (retryAfter <= TimeSpan.Zero)
        {
            return;
        }

        var normalizedNip = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        var normalizedEnvironment = string.IsNullOrWhiteSpace(environment) ? "PROD" : environment.Trim().ToUpperInvariant();
        var key = string.Equals(syncMode, "current", StringComparison.OrdinalIgnoreCase)
            ? normalizedNip + "|" + normalizedEnvironment + "|CURRENT"
            : normalizedNip + "|" + normalizedEnvironment;
        lock (_syncRoot)
        {
            var checkpoints = LoadJson<Dictionary<string, KsefInvoiceSyncCheckpoint>>(_ksefInvoiceSyncPath)
                ?? new Dictionary<string, KsefInvoiceSyncCheckpoint>(StringComparer.OrdinalIgnoreCase);

            if (!checkpoints.TryGetValue(key, out var checkpoint))
            {
                return;
            }

            // Stores an absolute deadline rather than the wait itself; a 90-second retryAfter
            // becomes the current UTC time plus 90 seconds, in round-trip "O" format.
            checkpoint.RetryUntilUtcIso = (DateTimeOffset.UtcNow + retryAfter).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            var rateLimitKey = normalizedNip + "|" + normalizedEnvironment + "|RATE_LIMIT";
            // The rate-limit entry is created on first use with only Nip and Environment set; its
            // other checkpoint fields keep their defaults.
            if (!checkpoints.TryGetValue(rateLimitKey, out var rateLimit))
            {
                rateLimit = new KsefInvoiceSyncCheckpoint
                {
                    Nip = normalizedNip,
                    Environment = normalizedEnvironment
                };
                checkpoints[rateLimitKey] = rateLimit;
            }

            // The same string is copied, so both entries hold the identical instant.
            rateLimit.RetryUntilUtcIso = checkpoint.RetryUntilUtcIso;
            SaveJson(_ksefInvoiceSyncPath, checkpoints);
        }
    }

    /// <summary>
    /// Keeps the KSeF certificate files in KSeF/ of the app data root, outside the database
    /// folder, so backups never carry the private key. An empty field keeps the stored file; the
    /// certificate, key and password that result must open together before anything is written.
    /// </summary>
    public ApiMessageResponse SaveKsefCertificate(KsefCertificateSaveRequest request)
    {
        var certificatePem = request.CertificatePem?.Trim() ?? string.Empty;
        var privateKeyPem = request.PrivateKeyPem?.Trim() ?? string.Empty;
        // Unlike the PEM texts, the password is not trimmed, so leading or trailing spaces stay
        // part of it.
        var password = request.Password ?? string.Empty;
        var offlineCertificatePem = request.OfflineCertificatePem?.Trim() ?? string.Empty;
        // At least one of the four fields must be non-empty; a request with all of them empty
        // writes nothing.
        if (certificatePem.Length == 0 && privateKeyPem.Length == 0 && password.Length == 0 && offlineCertificatePem.Length == 0)
        {
            throw new ArgumentException("Wybierz certyfikat i klucz prywatny KSeF albo certyfikat offline.");
        }

        var directory = Path.Combine(_appDataRoot, "KSeF");
        lock (_syncRoot)
        {
            // Reads a stored file by name, or returns an empty string when it does not exist. It
            // is used only to fill fields the request left empty.
            string Stored(string name) => File.Exists(Path.Combine(directory, name)) ? File.ReadAllText(Path.Combine(directory, name)) : string.Empty;
            // This message is returned when only an offline certificate was given; the
            // authentication branch below replaces it.
            var message = "Zapisano certyfikat offline KSeF.";
            // Any one of the certificate, key or password starts the authentication update, which
            // always rewrites all three files as a set.
            if (certificatePem.Length > 0 || privateKeyPem.Length > 0 || password.Length > 0)
            {
                certificatePem = certificatePem.Length > 0 ? certificatePem : Stored("Uwierzytelnianie.crt");
                // A new key comes with its own password (none when left empty); a new certificate
                // alone keeps the stored key and password.
                password = password.Length > 0 || privateKeyPem.Length > 0 ? password : Stored("Uwierzytelnianie.haslo");
                privateKeyPem = privateKeyPem.Length > 0 ? privateKeyPem : Stored("Uwierzytelnianie.key");
                // Validation happens before any write: if the trio does not open together,
                // CreateKsefCertificate throws ArgumentException and none of the three files
                // changes. The instance is disposed at the end of this block, after the message
                // has read its name and expiry.
                using var certificate = CreateKsefCertificate(certificatePem, privateKeyPem, password);
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "Uwierzytelnianie.crt"), certificatePem);
                File.WriteAllText(Path.Combine(directory, "Uwierzytelnianie.key"), privateKeyPem);
                File.WriteAllText(Path.Combine(directory, "Uwierzytelnianie.haslo"), password);
                message = $"Zapisano certyfikat KSeF: {certificate.GetNameInfo(X509NameType.SimpleName, false)}, ważny do {certificate.NotAfter:dd.MM.yyyy}.";
            }

            // The offline certificate is checked and written separately. If it is invalid, the
            // exception comes after any authentication files above were already written, and those
            // stay written.
            if (offlineCertificatePem.Length > 0)
            {
                try
                {
                    // The one-argument CreateFromPem only parses the certificate, so no private
                    // key is needed or stored for the offline file.
                    using var offline = X509Certificate2.CreateFromPem(offlineCertificatePem);
                }
                catch (CryptographicException)
                {
                    throw new ArgumentException("Plik certyfikatu offline KSeF jest nieprawidłowy.");
                }

                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "Offline.crt"), offlineCertificatePem);
            }

            return new ApiMessageResponse(message);
        }
    }

    /// <summary>
    /// The saved authentication certificate with its private key, for signing the KSeF login.
    /// </summary>
    public X509Certificate2 LoadKsefCertificate()
    {
        var directory = Path.Combine(_appDataRoot, "KSeF");
        lock (_syncRoot)
        {
            // The certificate and key files are required, while a missing password file means an
            // empty password. Each call builds a new certificate instance from the files.
            if (!File.Exists(Path.Combine(directory, "Uwierzytelnianie.crt")) || !File.Exists(Path.Combine(directory, "Uwierzytelnianie.key")))
            {
                throw new ArgumentException("Najpierw zapisz certyfikat i klucz prywatny KSeF.");
            }

            var passwordPath = Path.Combine(directory, "Uwierzytelnianie.haslo");
            return CreateKsefCertificate(
                File.ReadAllText(Path.Combine(directory, "Uwierzytelnianie.crt")),
                File.ReadAllText(Path.Combine(directory, "Uwierzytelnianie.key")),
                File.Exists(passwordPath) ? File.ReadAllText(passwordPath) : string.Empty);
        }
    }

    /// <summary>
    /// Pairs a certificate PEM with its private key PEM. Blank input is rejected with a message
    /// naming both files. A key whose PEM label contains "ENCRYPTED PRIVATE KEY" is decrypted with
    /// the password; any other key is read unencrypted and the password is ignored. A
    /// CryptographicException, such as a mismatched key, wrong password or damaged file, becomes an
    /// ArgumentException with a user-facing message.
    /// </summary>
    private static X509Certificate2 CreateKsefCertificate(string certificatePem, string privateKeyPem, string password)
    {
        if (string.IsNullOrWhiteSpace(certificatePem) || string.IsNullOrWhiteSpace(privateKeyPem))
        {
            throw new ArgumentException("Wybierz oba pliki: certyfikat (.crt) i klucz prywatny (.key).");
        }

        try
        {
            return privateKeyPem.Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromEncryptedPem(certificatePem, privateKeyPem, password)
                : X509Certificate2.CreateFromPem(certificatePem, privateKeyPem);
        }
        catch (CryptographicException)
        {
            throw new ArgumentException("Certyfikat, klucz prywatny i hasło KSeF nie pasują do siebie albo pliki są uszkodzone.");
        }
    }

    /// <summary>
    /// Formats a wait in the largest unit that is at least one, rounded up. 61 minutes gives
    /// TotalHours of about 1.02 and "2 godz."; exactly 60 minutes gives "1 godz."; 90 seconds gives
    /// "2 min"; 0.2 seconds gives "1 sek.".
    /// </summary>
    internal static string FormatKsefWait(TimeSpan wait)
    {
        if (wait.TotalHours >= 1)
        {
            return Math.Ceiling(wait.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + " godz.";
        }

        if (wait.TotalMinutes >= 1)
        {
            return Math.Ceiling(wait.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";
        }

        // Math.Max keeps the result at least one second, so a zero or negative wait also prints "1
        // sek.".
        return Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " sek.";
    }

    /// <summary>
    /// Returns the later of the two dates, or left when they are equal.
    /// </summary>
    private static DateOnly MaxDate(DateOnly left, DateOnly right)
    {
        return left >= right ? left : right;
    }

    /// <summary>
    /// Sets one purchase invoice's status by id and returns the stored instance after saving.
    /// </summary>
    public PurchaseInvoice UpdatePurchaseInvoiceStatus(PurchaseInvoiceStatusUpdateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InvoiceId))
        {
            throw new ArgumentException("Nie wskazano faktury.");
        }

        // The status is checked before the lock, so an invalid value throws without reading the
        // file.
        var status = NormalizePurchaseInvoiceStatus(request.Status);
        lock (_syncRoot)
        {
            var invoices = LoadJson<List<PurchaseInvoice>>(_purchaseInvoicesPath) ?? new List<PurchaseInvoice>();
            // Ids are compared case-insensitively and the first match wins.
            var invoice = invoices.FirstOrDefault(item => string.Equals(item.Id, request.InvoiceId, StringComparison.OrdinalIgnoreCase));
            if (invoice is null)
            {
                throw new ArgumentException("Nie znaleziono faktury zakupu.");
            }

            invoice.Status = status;
            SaveJson(_purchaseInvoicesPath, invoices);
            return invoice;
        }
    }

    /// <summary>
    /// Accepts the three statuses trimmed and in any case, so " Approved " becomes "approved";
    /// anything else throws with a message listing the allowed choices.
    /// </summary>
    private static string NormalizePurchaseInvoiceStatus(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "received" => "received",
            "approved" => "approved",
            "rejected" => "rejected",
            _ => throw new ArgumentException("Wybierz status Otrzymana, Zatwierdzona albo Odrzucona.")
        };
    }

    /// <summary>
    /// The same three values as NormalizePurchaseInvoiceStatus, but reported as a bool instead of
    /// thrown. The merge below uses it to repair a stored status.
    /// </summary>
    private static bool IsPurchaseInvoiceStatusValid(string value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() is "received" or "approved" or "rejected";
    }

    public PurchaseInvoice RecordReceivedKsefInvoice(PurchaseInvoice invoice, UserSummary currentUser)
    {
        // Single() throws InvalidOperationException when the invoice is null or has a blank
        // number, because the batch method then returns an empty list.
        return RecordReceivedKsefInvoices(new[] { invoice }, currentUser).Single();
    }

    /// <summary>
    /// Merges invoices fetched from KSeF into the stored purchase invoices and returns one record
    /// per kept input, in input order. Cleaning happens before the lock. Invoices with a blank
    /// number are dropped, and lines are kept only with a name and a quantity above zero and up to
    /// 100,000,000. Kept lines get their prices floored at zero, "szt." as the default unit and a
    /// normalized VAT rate.
    /// </summary>
    public List<PurchaseInvoice> RecordReceivedKsefInvoices(IEnumerable<PurchaseInvoice> sourceInvoices, UserSummary currentUser)
    {
        var validInvoices = (sourceInvoices ?? Enumerable.Empty<PurchaseInvoice>())
            .Where(invoice => invoice is not null && !string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
            .Select(invoice => (invoice, lines: (invoice.Items ?? new List<PurchaseInvoiceLine>())
                .Where(line => !string.IsNullOrWhiteSpace(line.Name) && line.Quantity > 0 && line.Quantity <= 100000000)
                .Select(line => new PurchaseInvoiceLine
                {
                    SourceLineId = line.SourceLineId?.Trim() ?? string.Empty,
                    Name = line.Name.Trim(),
                    Code = line.Code?.Trim() ?? string.Empty,
                    Category = line.Category?.Trim() ?? string.Empty,
                    Unit = string.IsNullOrWhiteSpace(line.Unit) ? "szt." : line.Unit.Trim(),
                    Quantity = line.Quantity,
                    NetPrice = Math.Max(0m, line.NetPrice),
                    GrossPrice = Math.Max(0m, line.GrossPrice),
                    SalePrice = Math.Max(0m, line.SalePrice),
                    VatRate = NormalizeVatRate(line.VatRate)
                })
                .ToList()))
            .ToList();

        // When nothing survives filtering, the file is neither read nor written.
        if (validInvoices.Count == 0)
        {
            return new List<PurchaseInvoice>();
        }

        lock (_syncRoot)
        {
            var invoices = LoadJson<List<PurchaseInvoice>>(_purchaseInvoicesPath) ?? new List<PurchaseInvoice>();
            var result = new List<PurchaseInvoice>(validInvoices.Count);
            var changed = false;
            // Items are merged one at a time against the growing list. A new record inserted
            // earlier in the batch is matched by later duplicates, so they update that same record
            // and the result can hold the same instance twice.
            foreach (var item in validInvoices)
            {
                var invoice = item.invoice;
                var lines = item.lines;
                var invoiceNumber = invoice.InvoiceNumber.Trim();
                var supplierNip = invoice.SupplierNip?.Trim() ?? string.Empty;
                // A stored invoice matches by KSeF number when the incoming one has a KSeF number,
                // or by invoice number together with supplier NIP, all compared case-insensitively.
                var existing = invoices.FirstOrDefault(record =>
                    (!string.IsNullOrWhiteSpace(invoice.KsefNumber) &&
                     string.Equals(record.KsefNumber, invoice.KsefNumber, StringComparison.OrdinalIgnoreCase)) ||
                    (string.Equals(record.InvoiceNumber, invoiceNumber, StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(record.SupplierNip ?? string.Empty, supplierNip, StringComparison.OrdinalIgnoreCase)));

                // A matching record whose Source is not "ksef" takes precedence: it is returned
                // unchanged and the incoming data, including its cleaned lines, is discarded.
                if (existing is not null && !string.Equals(existing.Source, "ksef", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(existing);
                    continue;
                }

                if (existing is null)
                {
                    // A new record starts as "received" with a 32-character hex id and a
                    // local-time import stamp. ImportedBy falls back to the login when the display
                    // name is blank.
                    existing = new PurchaseInvoice
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        InvoiceNumber = invoiceNumber,
                        KsefNumber = invoice.KsefNumber?.Trim() ?? string.Empty,
                        InvoiceHash = invoice.InvoiceHash?.Trim() ?? string.Empty,
                        KsefEnvironment = string.IsNullOrWhiteSpace(invoice.KsefEnvironment) ? "PROD" : invoice.KsefEnvironment.Trim().ToUpperInvariant(),
                        IssueDateIso = invoice.IssueDateIso?.Trim() ?? string.Empty,
                        SupplierName = invoice.SupplierName?.Trim() ?? string.Empty,
                        SupplierNip = supplierNip,
                        Source = "ksef",
                        Status = "received",
                        ImportedAtIso = DateTime.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                        ImportedBy = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
                        Items = new List<PurchaseInvoiceLine>()
                    };
                    // Inserting at the front keeps newly imported invoices first in the stored
                    // list.
                    invoices.Insert(0, existing);
                }

                // A null incoming value keeps the stored one. An empty string, however, overwrites
                // it, except for the hash and the environment, which are replaced only when
                // non-blank. The supplier NIP is always replaced (null becomes empty).
                existing.KsefNumber = invoice.KsefNumber?.Trim() ?? existing.KsefNumber;
                if (!string.IsNullOrWhiteSpace(invoice.InvoiceHash))
                {
                    existing.InvoiceHash = invoice.InvoiceHash.Trim();
                }

                existing.KsefEnvironment = string.IsNullOrWhiteSpace(invoice.KsefEnvironment) ? existing.KsefEnvironment : invoice.KsefEnvironment.Trim().ToUpperInvariant();
                existing.IssueDateIso = invoice.IssueDateIso?.Trim() ?? existing.IssueDateIso;
                existing.SupplierName = invoice.SupplierName?.Trim() ?? existing.SupplierName;
                existing.SupplierNip = supplierNip;
                existing.Source = "ksef";
                // A valid stored status such as "approved" or "rejected" survives a re-import;
                // only a missing or unknown status is reset to "received".
                existing.Status = IsPurchaseInvoiceStatusValid(existing.Status) ? existing.Status : "received";
                existing.GrossTotal = Math.Max(0m, invoice.GrossTotal);
                // The cleaned lines replace DocumentItems wholesale; Items is not changed here,
                // and a new record keeps its empty Items list.
                existing.DocumentItems = lines;
                result.Add(existing);
                changed = true;
            }

            // The file is written only when at least one record was created or updated.
            if (changed)
            {
                SaveJson(_purchaseInvoicesPath, invoices);
            }

            return result;
        }
    }

    public List<FinancialDocument> GetFinancialDocuments()
    {
        lock (_syncRoot)
        {
            // Documents are sorted newest first by creation time, or by document date when the
            // creation time cannot be parsed. Records where neither can be parsed sort last.
            return (LoadJson<List<FinancialDocument>>(_financialDocumentsPath) ?? new List<FinancialDocument>())
                .OrderByDescending(item => ParseIsoDate(item.CreatedAtIso) ?? ParseIsoDate(item.DateIso) ?? DateTime.MinValue)
                .ToList();
        }
    }

    /// <summary>
    /// Validates and stores a KP, KW or WZ document, creating it or replacing it by id, and returns
    /// the stored copy.
    /// </summary>
    public FinancialDocument SaveFinancialDocument(FinancialDocument document, UserSummary currentUser)
    {
        // The type is trimmed and upper-cased, so " kp" is accepted as "KP".
        var type = document.DocumentType?.Trim().ToUpperInvariant() ?? string.Empty;
        if (type is not ("KP" or "KW" or "WZ"))
        {
            throw new ArgumentException("Wybierz druk KP, KW albo WZ.");
        }

        if (string.IsNullOrWhiteSpace(document.Counterparty))
        {
            throw new ArgumentException(type == "WZ" ? "Podaj odbiorcę wydania." : "Podaj osobę, od której przyjęto lub której wydano gotówkę.");
        }

        // Only KP and KW need a positive amount; a WZ amount is computed from its lines below.
        if ((type is "KP" or "KW") && document.Amount <= 0m)
        {
            throw new ArgumentException("Kwota musi być większa od zera.");
        }

        // Lines need a name and a positive quantity; unit prices are floored at zero and the unit
        // defaults to "szt.".
        var items = (document.Items ?? new List<FinancialDocumentLine>())
            .Where(line => !string.IsNullOrWhiteSpace(line.Name) && line.Quantity > 0m)
            .Select(line => new FinancialDocumentLine
            {
                InventoryItemId = line.InventoryItemId?.Trim() ?? string.Empty,
                Name = line.Name.Trim(),
                Unit = string.IsNullOrWhiteSpace(line.Unit) ? "szt." : line.Unit.Trim(),
                Quantity = line.Quantity,
                UnitPrice = Math.Max(0m, line.UnitPrice)
            })
            .ToList();
        if (type == "WZ" && items.Count == 0)
        {
            throw new ArgumentException("Dodaj co najmniej jedną pozycję do dokumentu WZ.");
        }

        if (string.IsNullOrWhiteSpace(document.DateIso) || ParseIsoDate(document.DateIso) is null)
        {
            throw new ArgumentException("Wybierz prawidłową datę dokumentu.");
        }

        lock (_syncRoot)
        {
            var documents = LoadJson<List<FinancialDocument>>(_financialDocumentsPath) ?? new List<FinancialDocument>();
            // A blank id creates a new guid. A given id that matches no record is stored as a new
            // document under that trimmed id.
            var id = string.IsNullOrWhiteSpace(document.Id) ? Guid.NewGuid().ToString("N") : document.Id.Trim();
            var existing = documents.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            // An existing document keeps its number even if its type or date changed. A new one is
            // numbered in the series of its type and the year of its document date.
            var number = existing?.Number ?? BuildFinancialDocumentNumber(documents, type, ParseIsoDate(document.DateIso)!.Value);
            var saved = new FinancialDocument
            {
                Id = id,
                DocumentType = type,
                Number = number,
                DateIso = document.DateIso.Trim(),
                Counterparty = document.Counterparty.Trim(),
                Address = document.Address?.Trim() ?? string.Empty,
                Nip = document.Nip?.Trim() ?? string.Empty,
                Description = document.Description?.Trim() ?? string.Empty,
                Amount = type == "WZ" ? items.Sum(line => line.Quantity * line.UnitPrice) : document.Amount,
                AmountInWords = document.AmountInWords?.Trim() ?? string.Empty,
                PaymentMethod = string.IsNullOrWhiteSpace(document.PaymentMethod) ? "Gotówka" : document.PaymentMethod.Trim(),
                OrderNumber = document.OrderNumber?.Trim() ?? string.Empty,
                CreatedAtIso = DateTime.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                CreatedBy = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
                Items = items
            };

            if (existing is null)
            {
                documents.Add(saved);
            }
            else
            {
                // An edit replaces the record at its old position in the stored list.
                documents[documents.IndexOf(existing)] = saved;
            }

            SaveJson(_financialDocumentsPath, documents);
            return saved;
        }
    }

    public ApiMessageResponse DeleteFinancialDocument(FinancialDocumentDeleteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Id))
        {
            throw new ArgumentException("Nie wskazano dokumentu do usunięcia.");
        }

        lock (_syncRoot)
        {
            var documents = LoadJson<List<FinancialDocument>>(_financialDocumentsPath) ?? new List<FinancialDocument>();
            // The id is compared as given, case-insensitively, and every matching record is
            // removed; a zero count means the id was not found.
            if (documents.RemoveAll(item => string.Equals(item.Id, request.Id, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                throw new ArgumentException("Nie znaleziono dokumentu.");
            }

            SaveJson(_financialDocumentsPath, documents);
            return new ApiMessageResponse("Dokument został usunięty.");
        }
    }

    /// <summary>
    /// Numbers run per type and year as TYPE/yyyy/NNNN. The next number is the highest parsed
    /// suffix plus one. With KW/…/0003 and KW/…/0011 stored for that year, the next is 0012. A
    /// suffix that does not parse counts as 0, and an empty series starts at 0001.
    /// </summary>
    private static string BuildFinancialDocumentNumber(List<FinancialDocument> documents, string type, DateTime date)
    {
        var prefix = $"{type}/{date:yyyy}/";
        var nextNumber = documents
            .Where(item => string.Equals(item.DocumentType, type, StringComparison.OrdinalIgnoreCase)
                && (item.Number ?? string.Empty).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(item => int.TryParse(item.Number[prefix.Length..], out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        // The "0000" format pads to four digits but does not cap, so a number after 9999 prints as
        // 10000. Deleting the highest number lets it be issued again.
        return prefix + nextNumber.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
    }
}
