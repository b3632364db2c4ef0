/*
 * Normalizes the built-in and custom form definitions kept in settings, reports and runs zip
 * backups of the database folder, builds the dashboard counters, and reads the inventory, goods,
 * movement and purchase-invoice lists. It also decides where a KSeF invoice download should start
 * and keeps that progress in a JSON dictionary of checkpoints keyed by digits-only NIP and
 * environment, with extra "|CURRENT" and "|RATE_LIMIT" suffixed keys. Public methods other than
 * GetDashboard and BeginKsefInvoiceSync's argument handling take _syncRoot before touching files.
 * RunScheduledBackup calls GetBackupStatus while already holding that lock, which works because C#
 * lock is reentrant on the same thread.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    /// <summary>
    /// Always returns exactly the five defaults, in their fixed order and with their fixed Id and
    /// Href. A stored entry can only override the title and description when they are not blank,
    /// and the visibility. Stored entries with any other id are dropped.
    /// </summary>
    private static List<BuiltInFormDefinition> NormalizeBuiltInForms(List<BuiltInFormDefinition>? forms)
    {
        var current = forms ?? [];
        var defaults = new[]
        {
            new BuiltInFormDefinition { Id = "intake", Href = "Formularz.html", Title = "Protokół przyjęcia", Description = "Dodaj nowe zlecenie serwisowe i zapisz je od razu do bazy programu.", Visible = true },
            new BuiltInFormDefinition { Id = "records", Href = "Kartoteka Zleceń.html", Title = "Kartoteka zleceń", Description = "Sortuj zlecenia, zmieniaj status i otwieraj protokół oddania z uzupełnionymi danymi.", Visible = true },
            new BuiltInFormDefinition { Id = "handover", Href = "protokol_oddania.html", Title = "Protokół oddania", Description = "Wydaj naprawiony sprzęt klientowi i przygotuj wydruk zgodny z ustawieniami firmy.", Visible = true },
            new BuiltInFormDefinition { Id = "settings", Href = "ustawienia.html", Title = "Ustawienia", Description = "Edytuj firmę, wydruki, formularze, pola i kopie zapasowe programu.", Visible = true },
            new BuiltInFormDefinition { Id = "help", Href = "pomoc.html", Title = "Pomoc", Description = "Sprawdź lokalizację bazy danych, wykonaj kopię zapasową i zobacz informacje o programie.", Visible = true }
        };

        return defaults.Select(defaultForm =>
        {
            // Ids match case-insensitively, and when duplicates exist the first stored entry wins.
            var existing = current.FirstOrDefault(item => string.Equals(item.Id, defaultForm.Id, StringComparison.OrdinalIgnoreCase));
            return new BuiltInFormDefinition
            {
                Id = defaultForm.Id,
                Href = defaultForm.Href,
                Title = string.IsNullOrWhiteSpace(existing?.Title) ? defaultForm.Title : existing.Title.Trim(),
                Description = string.IsNullOrWhiteSpace(existing?.Description) ? defaultForm.Description : existing.Description.Trim(),
                Visible = existing?.Visible ?? defaultForm.Visible
            };
        }).ToList();
    }

    /// <summary>
    /// Every input form is kept, unlike fields. A blank title becomes "Nowy formularz", and the id
    /// is built from the given id or, if that is blank, from the title, then made unique within
    /// this call.
    /// </summary>
    private static List<CustomFormDefinition> NormalizeCustomForms(List<CustomFormDefinition>? forms)
    {
        var result = new List<CustomFormDefinition>();
        // The set is case-insensitive, so "Notes" and "notes" count as the same id.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var form in forms ?? [])
        {
            var title = string.IsNullOrWhiteSpace(form.Title) ? "Nowy formularz" : form.Title.Trim();
            var id = EnsureUniqueId(string.IsNullOrWhiteSpace(form.Id) ? BuildTableId(title) : BuildTableId(form.Id), usedIds);

            result.Add(new CustomFormDefinition
            {
                Id = id,
                Title = title,
                Description = string.IsNullOrWhiteSpace(form.Description)
                    ? "Własny formularz dodany w ustawieniach programu."
                    : form.Description.Trim(),
                Visible = form.Visible,
                Fields = NormalizeCustomFormFields(form.Fields)
            });
        }

        return result;
    }

    /// <summary>
    /// Field ids are unique only within one form, because each call starts a new set. A field with
    /// both label and id blank is dropped, and one with only an id gets the label "Pole".
    /// </summary>
    private static List<CustomFormFieldDefinition> NormalizeCustomFormFields(List<CustomFormFieldDefinition>? fields)
    {
        var result = new List<CustomFormFieldDefinition>();
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in fields ?? [])
        {
            if (string.IsNullOrWhiteSpace(field.Label) && string.IsNullOrWhiteSpace(field.Id))
            {
                continue;
            }

            var label = string.IsNullOrWhiteSpace(field.Label) ? "Pole" : field.Label.Trim();
            var id = EnsureUniqueId(string.IsNullOrWhiteSpace(field.Id) ? BuildTableId(label) : BuildTableId(field.Id), usedIds);

            result.Add(new CustomFormFieldDefinition
            {
                Id = id,
                Label = label,
                Type = NormalizeCustomFieldType(field.Type),
                Required = field.Required,
                Options = NormalizeList(field.Options)
            });
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Select " becomes "select". Null, blank
    /// and unknown types all fall back to "text".
    /// </summary>
    private static string NormalizeCustomFieldType(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "textarea" => "textarea",
            "select" => "select",
            "date" => "date",
            "number" => "number",
            "email" => "email",
            "tel" => "tel",
            _ => "text"
        };
    }

    /// <summary>
    /// A blank base id is replaced by the first 8 hex characters of a new GUID. On a collision a
    /// "-NN" suffix with NN from 10 to 98 is appended and retried. For example "notes" taken gives
    /// "notes-42", and if that is taken too it becomes "notes-42-17". The winning id is added to
    /// usedIds as a side effect.
    /// </summary>
    private static string EnsureUniqueId(string baseId, HashSet<string> usedIds)
    {
        var result = string.IsNullOrWhiteSpace(baseId) ? Guid.NewGuid().ToString("N")[..8] : baseId;

        while (!usedIds.Add(result))
        {
            result = $"{result}-{Random.Shared.Next(10, 99)}";
        }

        return result;
    }

    /// <summary>
    /// The last backup time comes from the saved auto-backup stamp, or, if that cannot be parsed,
    /// from the newest backup_*.zip in the target folder. A warning is raised when the target is
    /// unavailable, no backup is known, or the day count reaches BackupWarningDays.
    /// </summary>
    public BackupStatusResponse GetBackupStatus()
    {
        lock (_syncRoot)
        {
            var settings = LoadSettingsInternal();
            var targetPath = ResolveBackupDirectory(settings);
            var targetAvailable = IsBackupTargetAvailable(settings);
            var lastBackupAt = ParseIsoDate(settings.LastAutoBackupAtIso) ?? FindLatestBackupDate(targetPath);
            // Days are counted between calendar dates, so a backup late yesterday evening counts
            // as 1 day even minutes later. A future stamp clamps to 0. The 9999 used when no
            // backup exists is never shown, because DaysSinceBackup reports -1 instead.
            var daysSinceBackup = lastBackupAt.HasValue ? Math.Max(0, (DateTime.Now.Date - lastBackupAt.Value.Date).Days) : 9999;
            var warning = !targetAvailable || !lastBackupAt.HasValue || daysSinceBackup >= settings.BackupWarningDays;

            return new BackupStatusResponse
            {
                LastBackupAtText = lastBackupAt?.ToString("dd.MM.yyyy HH:mm", PolishCulture) ?? "brak",
                LastBackupPath = settings.LastAutoBackupPath ?? string.Empty,
                TargetPath = targetPath,
                TargetAvailable = targetAvailable,
                Warning = warning,
                DaysSinceBackup = lastBackupAt.HasValue ? daysSinceBackup : -1,
                Message = warning
                    ? BuildBackupWarning(settings, targetAvailable, lastBackupAt, daysSinceBackup)
                    : "Ostatnia kopia: " + lastBackupAt?.ToString("dd.MM.yyyy HH:mm", PolishCulture)
            };
        }
    }

    /// <summary>
    /// "manual" skips the schedule check, but an unavailable target still returns the status
    /// without trying and without throwing. On success the local-time stamp and archive path are
    /// saved, so the next status and schedule checks see this run.
    /// </summary>
    public BackupStatusResponse RunScheduledBackup(string trigger, UserSummary? currentUser = null)
    {
        lock (_syncRoot)
        {
            var settings = LoadSettingsInternal();
            // Any trigger other than "manual" must pass ShouldRunScheduledBackup.
            if (!string.Equals(trigger, "manual", StringComparison.OrdinalIgnoreCase) && !ShouldRunScheduledBackup(settings, trigger))
            {
                return GetBackupStatus();
            }

            var targetPath = ResolveBackupDirectory(settings);
            if (!IsBackupTargetAvailable(settings))
            {
                return GetBackupStatus();
            }

            try
            {
                var archivePath = CreateBackupFile(targetPath, currentUser);
                settings.LastAutoBackupAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
                settings.LastAutoBackupPath = archivePath;
                // Settings are written through NormalizeSettings, so what is saved may differ from
                // the loaded object.
                SaveJson(_settingsPath, NormalizeSettings(settings));
            }
            catch (Exception ex) when (string.Equals(trigger, "manual", StringComparison.OrdinalIgnoreCase))
            {
                // A backup the user asked for reports its failure.
                throw new IOException("Nie wykonano kopii zapasowej: nie udało się zapisać pliku w folderze " + targetPath + ".", ex);
            }
            catch
            {
                // Silent startup backup must never block launching the app.
            }

            return GetBackupStatus();
        }
    }

    /// <summary>
    /// The normalized schedule must end with the trigger text, compared case-insensitively, and
    /// "off" never runs. With no previous stamp it always runs. An "each" prefix runs on every
    /// matching trigger. A "weekly" prefix needs at least 7 calendar days since the last run, so a
    /// run 6 days ago gives false. Any other schedule runs once per calendar day.
    /// </summary>
    private static bool ShouldRunScheduledBackup(ProgramSettings settings, string trigger)
    {
        var schedule = NormalizeBackupSchedule(settings.AutoBackupSchedule);
        if (schedule == "off" || !schedule.EndsWith(trigger, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var last = ParseIsoDate(settings.LastAutoBackupAtIso);
        if (!last.HasValue)
        {
            return true;
        }

        if (schedule.StartsWith("each", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (schedule.StartsWith("weekly", StringComparison.OrdinalIgnoreCase))
        {
            return (DateTime.Now.Date - last.Value.Date).TotalDays >= 7;
        }

        return last.Value.Date < DateTime.Now.Date;
    }

    /// <summary>
    /// The archive name has one-second resolution, so a second backup within the same second
    /// replaces the first. The delete is needed because ZipFile.CreateFromDirectory throws when the
    /// destination already exists.
    /// </summary>
    private string CreateBackupFile(string targetDirectory, UserSummary? currentUser = null)
    {
        Directory.CreateDirectory(targetDirectory);
        var archivePath = Path.Combine(targetDirectory, $"backup_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");

        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        if (currentUser is null)
        {
            // Without a user, the whole database folder is zipped with its contents at the archive
            // root. With a user, CreateBackupArchive builds the archive.
            ZipFile.CreateFromDirectory(_databaseRoot, archivePath, CompressionLevel.Fastest, includeBaseDirectory: false);
        }
        else
        {
            CreateBackupArchive(archivePath, currentUser);
        }

        return archivePath;
    }

    /// <summary>
    /// Reasons are checked in priority order: a missing target first, then no backup at all, and
    /// only then the age of the last one.
    /// </summary>
    private static string BuildBackupWarning(ProgramSettings settings, bool targetAvailable, DateTime? lastBackupAt, int daysSinceBackup)
    {
        if (!targetAvailable)
        {
            return $"Nie wykryto nośnika kopii zapasowej {settings.BackupDriveLabel}. Podłącz pendrive albo ustaw własną ścieżkę.";
        }

        if (!lastBackupAt.HasValue)
        {
            return "Nie znaleziono żadnej kopii zapasowej. Wykonaj pierwszą kopię.";
        }

        return $"Nie wykonano kopii od {daysSinceBackup} dni. Ostatnia kopia: {lastBackupAt.Value:dd.MM.yyyy HH:mm}.";
    }

    /// <summary>
    /// Takes the newest backup_*.zip in the top folder only, by last write time. Any file-system
    /// error yields null, which callers treat as no backup.
    /// </summary>
    private DateTime? FindLatestBackupDate(string targetPath)
    {
        try
        {
            if (!Directory.Exists(targetPath))
            {
                return null;
            }

            var latest = new DirectoryInfo(targetPath)
                .GetFiles("backup_*.zip", SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastWriteTime)
                .FirstOrDefault();

            return latest?.LastWriteTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Open and issued counts use exact, case-sensitive status text, while the tag check ignores
    /// case. Calendar items with an unparseable date map to DateTime.MinValue, so they never count
    /// as planned today.
    /// </summary>
    public DashboardResponse GetDashboard(UserSummary currentUser)
    {
        var records = GetRecords(null);
        var inventory = GetInventory();
        var calendarItems = GetCalendarItems(currentUser);
        var today = DateTime.Now.Date;

        return new DashboardResponse
        {
            OpenCount = records.Count(record => record.Status == "W serwisie"),
            IssuedCount = records.Count(record => record.Status == "Wydane"),
            DueReminderCount = records.Count(record => record.ReminderPending),
            NoContactCount = records.Count(record => string.Equals(record.Tag, "Brak kontaktu", StringComparison.OrdinalIgnoreCase)),
            LowStockCount = inventory.Count(item => item.LowStock),
            PlannedTodayCount = calendarItems.Count(item => !item.Done && (ParseIsoDate(item.DateIso)?.Date ?? DateTime.MinValue) == today),
            BackupStatus = GetBackupStatus(),
            RepeatedIssues = records
                .GroupBy(record => $"{record.Klient}|{record.Model}|{record.NumerSeryjny}", StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() >= 3 && !string.IsNullOrWhiteSpace(group.Key.Replace("|", string.Empty)))
                .Select(group => group.OrderByDescending(record => record.SortDate).First())
                .Take(10)
                .ToList()
        };
    }

    /// <summary>
    /// Sorting is by name, case-insensitive and using the current culture's ordering.
    /// </summary>
    public List<InventoryItem> GetInventory()
    {
        lock (_syncRoot)
        {
            return LoadInventoryInternal()
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Returns a reduced projection of the same sorted inventory, with no stock flags or purchase
    /// data.
    /// </summary>
    public List<GoodsItem> GetGoods()
    {
        lock (_syncRoot)
        {
            return LoadInventoryInternal()
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new GoodsItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    Code = item.Code,
                    Category = item.Category,
                    Unit = item.Unit,
                    Quantity = item.Quantity,
                    SalePrice = item.SalePrice,
                    VatRate = item.VatRate
                })
                .ToList();
        }
    }

    /// <summary>
    /// A missing or empty file yields an empty list, in stored order.
    /// </summary>
    public List<InventoryMovement> GetInventoryMovements()
    {
        lock (_syncRoot)
        {
            return LoadJson<List<InventoryMovement>>(_inventoryMovementsPath) ?? [];
        }
    }

    /// <summary>
    /// Unknown statuses are shown as "received" in the returned list only. The file itself is not
    /// rewritten.
    /// </summary>
    public List<PurchaseInvoice> GetPurchaseInvoices()
    {
        lock (_syncRoot)
        {
            var invoices = LoadJson<List<PurchaseInvoice>>(_purchaseInvoicesPath) ?? [];
            foreach (var invoice in invoices)
            {
                if (!IsPurchaseInvoiceStatusValid(invoice.Status))
                {
                    invoice.Status = "received";
                }
            }

            return invoices;
        }
    }

    public KsefInvoiceSyncStart BeginKsefInvoiceSync(
        string nip,
        string environment,
        DateOnly targetThrough,
        string syncMode = "history")
    {
        // Only the digits of the NIP are kept, and a blank environment defaults to "PROD" in upper
        // case, so "prod " and "PROD" share one checkpoint.
        var normalizedNip = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        var normalizedEnvironment = string.IsNullOrWhiteSpace(environment) ? "PROD" : environment.Trim().ToUpperInvariant();
        var currentMode = string.Equals(syncMode, "current", StringComparison.OrdinalIgnoreCase);
        // History and current modes keep separate checkpoints under different keys, so one mode's
        // progress does not move the other.
        var key = currentMode
            ? normalizedNip + "|" + normalizedEnvironment + "|CURRENT"
            : normalizedNip + "|" + normalizedEnvironment;
        var earliestSupportedKsefDate = new DateOnly(2022, 1, 1);
        // Current mode looks back at most 30 days before targetThrough, but never before the fixed
        // earliest date. History mode always starts from that earliest date.
        var lookbackFloor = currentMode
            ? MaxDate(earliestSupportedKsefDate, targetThrough.AddDays(-30))
            : earliestSupportedKsefDate;

        lock (_syncRoot)
        {
            var allCheckpoints = LoadJson<Dictionary<string, KsefInvoiceSyncCheckpoint>>(_ksefInvoiceSyncPath)
                ?? new Dictionary<string, KsefInvoiceSyncCheckpoint>(StringComparer.OrdinalIgnoreCase);
            // The search for invoices that need repair runs only in history mode.
            var repairDate = currentMode
                ? null
                : FindEarliestKsefInvoiceMissingQrData(normalizedEnvironment, targetThrough);
            // The account-wide rate-limit entry applies to both modes. While its retry time is in
            // the future the call throws with the remaining wait and saves nothing.
            var rateLimitedKey = normalizedNip + "|" + normalizedEnvironment + "|RATE_LIMIT";
            if (allCheckpoints.TryGetValue(rateLimitedKey, out var rateLimitedCheckpoint)
                && DateTimeOffset.TryParse(
                    rateLimitedCheckpoint.RetryUntilUtcIso,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var accountRetryUntil)
                && accountRetryUntil > DateTimeOffset.UtcNow)
            {
                var wait = accountRetryUntil - DateTimeOffset.UtcNow;
                throw new KsefRateLimitException(
                    $"KSeF nadal ogranicza liczbę żądań. Pobieranie będzie można wznowić za {FormatKsefWait(wait)}. Zapisany postęp zostanie zachowany.",
                    wait);
            }

            // A new checkpoint is stored only if the method reaches the final save further down.
            if (!allCheckpoints.TryGetValue(key, out var checkpoint))
            {
                checkpoint = new KsefInvoiceSyncCheckpoint
                {
                    Nip = normalizedNip,
                    Environment = normalizedEnvironment
                };
            }

            // The same wait rule applies to this mode's own checkpoint.
            if (DateTimeOffset.TryParse(checkpoint.RetryUntilUtcIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var retryUntil)
                && retryUntil > DateTimeOffset.UtcNow)
            {
                var wait = retryUntil - DateTimeOffset.UtcNow;
                throw new KsefRateLimitException(
                    $"KSeF nadal ogranicza liczbę żądań. Pobieranie będzie można wznowić za {FormatKsefWait(wait)}. Zapisany postęp zostanie zachowany.",
                    wait);
            }

            // An interrupted run is resumed, not restarted. Its NextFromIso moves only in two cases:
            // in current mode a date before the lookback floor is raised to the floor, and in
            // history mode an earlier repair date pulls it back.
            if (checkpoint.InProgress && DateOnly.TryParseExact(checkpoint.NextFromIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                if (currentMode
                    && DateOnly.TryParseExact(checkpoint.NextFromIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var activeCalendarStart)
                    && activeCalendarStart < lookbackFloor)
                {
                    checkpoint.NextFromIso = lookbackFloor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    checkpoint.TargetThroughIso = targetThrough.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    SaveJson(_ksefInvoiceSyncPath, allCheckpoints);
                }
                else if (repairDate is not null
                    && DateOnly.TryParseExact(checkpoint.NextFromIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var activeStart)
                    && repairDate.Value < activeStart)
                {
                    checkpoint.NextFromIso = repairDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    checkpoint.TargetThroughIso = targetThrough.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Rewinding completed progress to the day before the repair date keeps later
                    // overlap calculations consistent with the new start.
                    checkpoint.CompletedThroughIso = repairDate.Value.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    SaveJson(_ksefInvoiceSyncPath, allCheckpoints);
                }

                // Both the resume path and the fresh-start path return true. Only the
                // recent-completion path below returns false.
                return new KsefInvoiceSyncStart(checkpoint, true);
            }

            // The download is skipped when nothing needs repair, the last completion was under 15
            // minutes ago, and it already covered targetThrough. The checkpoint is returned
            // unchanged and unsaved.
            if (repairDate is null
                && DateTimeOffset.TryParse(checkpoint.LastCompletedAtUtcIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastCompletedAt)
                && DateTimeOffset.UtcNow - lastCompletedAt < TimeSpan.FromMinutes(15)
                && DateOnly.TryParseExact(checkpoint.CompletedThroughIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var recentlyCompletedThrough)
                && recentlyCompletedThrough >= targetThrough)
            {
                return new KsefInvoiceSyncStart(checkpoint, false);
            }

            // The restart overlaps by one day: progress completed through day 10 restarts at day
            // 9. It is then clamped up to the lookback floor, and a repair date can pull it back
            // further.
            var startDate = DateOnly.TryParseExact(checkpoint.CompletedThroughIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var completedThrough)
                ? completedThrough.AddDays(-1)
                : lookbackFloor;
            if (startDate < lookbackFloor)
            {
                startDate = lookbackFloor;
            }

            if (repairDate is not null && repairDate.Value < startDate)
            {
                startDate = repairDate.Value;
                checkpoint.CompletedThroughIso = repairDate.Value.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // The stored identity is refreshed, the run is marked in progress, any per-key retry
            // time is cleared, and the checkpoint is saved under its key before returning.
            checkpoint.Nip = normalizedNip;
            checkpoint.Environment = normalizedEnvironment;
            checkpoint.InProgress = true;
            checkpoint.NextFromIso = startDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            checkpoint.TargetThroughIso = targetThrough.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            checkpoint.RetryUntilUtcIso = string.Empty;
            allCheckpoints[key] = checkpoint;
            SaveJson(_ksefInvoiceSyncPath, allCheckpoints);

            return new KsefInvoiceSyncStart(checkpoint, true);
        }
    }

    /// <summary>
    /// Looks at stored KSeF purchase invoices for this environment, counting a blank environment as
    /// "PROD". An invoice needs repair if its hash is invalid, its supplier NIP does not have 10
    /// digits, or its issue date cannot be parsed.
    /// </summary>
    private DateOnly? FindEarliestKsefInvoiceMissingQrData(string environment, DateOnly targetThrough)
    {
        var invoices = (LoadJson<List<PurchaseInvoice>>(_purchaseInvoicesPath) ?? [])
            .Where(invoice =>
                string.Equals(invoice.Source, "ksef", StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    string.IsNullOrWhiteSpace(invoice.KsefEnvironment) ? "PROD" : invoice.KsefEnvironment.Trim(),
                    environment,
                    StringComparison.OrdinalIgnoreCase)
                && (
                    !IsValidKsefInvoiceHash(invoice.InvoiceHash)
                    || new string((invoice.SupplierNip ?? string.Empty).Where(char.IsDigit).ToArray()).Length != 10
                    || !ParseIsoDate(invoice.IssueDateIso).HasValue))
            .ToList();

        // An undated broken invoice cannot be placed in time, so the whole history from the fixed
        // earliest date is downloaded again.
        if (invoices.Any(invoice => !ParseIsoDate(invoice.IssueDateIso).HasValue))
        {
            return new DateOnly(2022, 1, 1);
        }

        // Otherwise the earliest issue date up to targetThrough is returned. Broken invoices dated
        // later are ignored, and if none remain the result is null.
        return invoices
            .Select(invoice => ParseIsoDate(invoice.IssueDateIso))
            .Where(issueDate => issueDate.HasValue && DateOnly.FromDateTime(issueDate.Value.Date) <= targetThrough)
            .Select(issueDate => (DateOnly?)DateOnly.FromDateTime(issueDate!.Value.Date))
            .OrderBy(issueDate => issueDate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Accepts 64 hex characters, or base64 or base64url text, that decodes to exactly 32 bytes.
    /// Hex is tried first even though those characters are also valid base64.
    /// </summary>
    private static bool IsValidKsefInvoiceHash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        try
        {
            byte[] bytes;
            if (trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit))
            {
                bytes = Convert.FromHexString(trimmed);
            }
            else
            {
                var normalized = trimmed.Replace('-', '+').Replace('_', '/');
                // Padding is restored from the length: a remainder of 2 adds "==" and a remainder
                // of 3 adds "=". For example, 43 base64url characters become 44 and decode to 32
                // bytes. A remainder of 1 adds three "=", which fails to decode and returns false.
                normalized += new string('=', (4 - normalized.Length % 4) % 4);
                bytes = Convert.FromBase64String(normalized);
            }

            return bytes.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
