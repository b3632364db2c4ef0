/*
 * Loads, repairs and saves the service's JSON stores: program settings, custom tables, user
 * accounts and per-form custom entries. It also copies record summaries and finds the newest file
 * stored for an order number. EnsureDefaults creates any missing directories and seed files, so
 * the loaders below can expect a file to exist. Each loader reads through LoadJson and fills gaps
 * only in memory; nothing is written back until a Save method calls SaveJson. Settings pass
 * through NormalizeSettings on every LoadSettingsInternal call and again in SaveSettings. Both
 * public settings writers hold _syncRoot for the whole read, change and write sequence.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    /// <summary>
    /// Builds a new summary from the properties listed here, one by one. DeviceFields gets its own
    /// dictionary (null becomes empty), so later edits to the copy's fields leave the source
    /// untouched; the copy uses the default comparer rather than the source's. Passing null for
    /// repeatedIssueWarning keeps the source's flag, while true or false overrides it.
    /// </summary>
    private static ServiceRecordSummary CloneRecord(ServiceRecordSummary record, bool? repeatedIssueWarning = null)
    {
        return new ServiceRecordSummary
        {
            NumerZlecenia = record.NumerZlecenia,
            Klient = record.Klient,
            TypKlienta = record.TypKlienta,
            NipKlienta = record.NipKlienta,
            Telefon = record.Telefon,
            Email = record.Email,
            DataPrzyjecia = record.DataPrzyjecia,
            DataZakonczenia = record.DataZakonczenia,
            TypSprzetu = record.TypSprzetu,
            Producent = record.Producent,
            Model = record.Model,
            NumerSeryjny = record.NumerSeryjny,
            Gwarancja = record.Gwarancja,
            GwarancjaPrzyjecia = record.GwarancjaPrzyjecia,
            StanWizualny = record.StanWizualny,
            Opakowanie = record.Opakowanie,
            Akcesoria = record.Akcesoria,
            ReturnChecklist = record.ReturnChecklist,
            PasswordsAndLocks = record.PasswordsAndLocks,
            DisposalConsent = record.DisposalConsent,
            DeviceFields = new Dictionary<string, string>(record.DeviceFields ?? new Dictionary<string, string>()),
            Usterka = record.Usterka,
            EstimatedRepairPrice = record.EstimatedRepairPrice,
            ZakresPrac = record.ZakresPrac,
            PickupWithoutRepair = record.PickupWithoutRepair,
            RepairRefusalReason = record.RepairRefusalReason,
            HasHandover = record.HasHandover,
            RepeatedIssueWarning = repeatedIssueWarning ?? record.RepeatedIssueWarning,
            Status = record.Status,
            StatusKey = record.StatusKey,
            Wystawil = record.Wystawil,
            SortDate = record.SortDate,
            ReminderPending = record.ReminderPending,
            FollowUpReminderPending = record.FollowUpReminderPending,
            CustomReminderPending = record.CustomReminderPending,
            CustomReminderCompleted = record.CustomReminderCompleted,
            CustomReminderAtIso = record.CustomReminderAtIso,
            CustomReminderText = record.CustomReminderText,
            ReminderDueText = record.ReminderDueText,
            ReminderEnabled = record.ReminderEnabled,
            IntakeEdited = record.IntakeEdited,
            EditedAtText = record.EditedAtText,
            EditedBy = record.EditedBy,
            Tag = record.Tag,
            InternalNote = record.InternalNote,
            PlannedAtText = record.PlannedAtText,
            PlannedAtIso = record.PlannedAtIso
        };
    }

    /// <summary>
    /// Matches the order number ignoring case and returns the FilePath of the matching intake
    /// record with the latest SortDate. If nothing matches, FirstOrDefault yields null despite the
    /// non-nullable return type. GetIntakeRecords is queried on every call.
    /// </summary>
    private string ResolveExistingIntakePath(string numerZlecenia)
    {
        return GetIntakeRecords()
            .Where(record => string.Equals(record.NumerZlecenia, numerZlecenia, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(record => record.SortDate)
            .Select(record => record.FilePath)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same lookup as for intake, run over ReadHandoverRecords: an order number match ignoring
    /// case, the newest SortDate wins, and the result is null when there is no match.
    /// </summary>
    private string ResolveExistingHandoverPath(string numerZlecenia)
    {
        return ReadHandoverRecords()
            .Where(record => string.Equals(record.NumerZlecenia, numerZlecenia, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(record => record.SortDate)
            .Select(record => record.FilePath)
            .FirstOrDefault();
    }

    /// <summary>
    /// Only creates folders and files that are missing, so existing data is never overwritten. The
    /// settings file is seeded from installer defaults when they are present.
    /// </summary>
    private void EnsureDefaults()
    {
        foreach (var directory in new[] { _systemDirectory, _intakeDirectory, _handoverDirectory, _metadataDirectory, _customFormEntriesDirectory })
        {
            // Directory.CreateDirectory does nothing for a directory that already exists, so
            // running this at every start is harmless.
            Directory.CreateDirectory(directory);
        }

        if (!File.Exists(_settingsPath))
        {
            // On first run the installer defaults are used when readable, otherwise a fresh
            // ProgramSettings; either way the settings are normalized before the first write.
            SaveJson(_settingsPath, NormalizeSettings(LoadInstallerDefaults() ?? new ProgramSettings()));
        }

        if (!File.Exists(_customTablesPath))
        {
            // The remaining stores are seeded as empty JSON lists, so their loaders find a file
            // even before anything has been saved.
            SaveJson(_customTablesPath, new List<CustomTableDefinition>());
        }

        if (!File.Exists(_usersPath))
        {
            SaveJson(_usersPath, new List<UserAccount>());
        }

        if (!File.Exists(_inventoryPath))
        {
            SaveJson(_inventoryPath, new List<InventoryItem>());
        }

        if (!File.Exists(_inventoryMovementsPath))
        {
            SaveJson(_inventoryMovementsPath, new List<InventoryMovement>());
        }

        if (!File.Exists(_purchaseInvoicesPath))
        {
            SaveJson(_purchaseInvoicesPath, new List<PurchaseInvoice>());
        }

        if (!File.Exists(_calendarPath))
        {
            SaveJson(_calendarPath, new List<CalendarItem>());
        }
    }

    private ProgramSettings LoadSettingsInternal()
    {
        // A missing file or a null deserialization falls back to a fresh ProgramSettings. The
        // result is always normalized, so callers can rely on its lists and choices being filled.
        return NormalizeSettings(LoadJson<ProgramSettings>(_settingsPath) ?? new ProgramSettings());
    }

    private ProgramSettings? LoadInstallerDefaults()
    {
        // Any exception while reading the installer defaults is swallowed and null returned, so a
        // broken defaults file falls back to plain defaults instead of stopping EnsureDefaults.
        try
        {
            return File.Exists(_installDefaultsPath)
                ? LoadJson<ProgramSettings>(_installDefaultsPath)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private List<CustomTableDefinition> LoadCustomTablesInternal()
    {
        // Repairs each table in memory only. A blank Id is built from the name, and null names,
        // columns and rows get defaults. Each row gets a 32-character hex GUID if it has no Id.
        // Every column missing from a row gets an empty value; TryAdd leaves existing values
        // alone.
        var tables = LoadJson<List<CustomTableDefinition>>(_customTablesPath) ?? new List<CustomTableDefinition>();
        foreach (var table in tables)
        {
            table.Id = string.IsNullOrWhiteSpace(table.Id) ? BuildTableId(table.Name) : table.Id;
            table.Name = table.Name ?? "Nowa tabela";
            table.Columns = table.Columns ?? new List<string>();
            table.Rows = table.Rows ?? new List<CustomTableRow>();
            foreach (var row in table.Rows)
            {
                row.Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
                row.Values = row.Values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in table.Columns)
                {
                    row.Values.TryAdd(column, string.Empty);
                }
            }
        }

        return tables;
    }

    private void SaveCustomTablesInternal(List<CustomTableDefinition> tables)
    {
        SaveJson(_customTablesPath, tables);
    }

    private List<UserAccount> LoadUsersInternal()
    {
        // Fills null or blank fields so callers never meet null strings. Logins are trimmed and a
        // blank display name takes the login, so "  admin " gives login and display name "admin".
        // Missing timestamps become the current local time in round-trip "O" format. The filter at
        // the end drops accounts whose login is blank after trimming, and only from the returned
        // list.
        var users = LoadJson<List<UserAccount>>(_usersPath) ?? new List<UserAccount>();
        foreach (var user in users)
        {
            user.Id = string.IsNullOrWhiteSpace(user.Id) ? Guid.NewGuid().ToString("N") : user.Id;
            user.Login = user.Login?.Trim() ?? string.Empty;
            user.DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Login : user.DisplayName.Trim();
            user.PasswordSaltBase64 = user.PasswordSaltBase64 ?? string.Empty;
            user.PasswordHashBase64 = user.PasswordHashBase64 ?? string.Empty;
            user.SecurityQuestion = user.SecurityQuestion ?? string.Empty;
            user.SecurityAnswerSaltBase64 = user.SecurityAnswerSaltBase64 ?? string.Empty;
            user.SecurityAnswerHashBase64 = user.SecurityAnswerHashBase64 ?? string.Empty;
            user.RecoveryCodeSaltBase64 = user.RecoveryCodeSaltBase64 ?? string.Empty;
            user.RecoveryCodeHashBase64 = user.RecoveryCodeHashBase64 ?? string.Empty;
            user.RecoveryCodeExpiresAtIso = user.RecoveryCodeExpiresAtIso ?? string.Empty;
            user.CreatedAtIso = user.CreatedAtIso ?? DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
            // UpdatedAtIso is set after CreatedAtIso on purpose, so a record missing both gets the
            // same timestamp twice.
            user.UpdatedAtIso = user.UpdatedAtIso ?? user.CreatedAtIso;
            // An admin gets every permission flag set to true in the returned objects, whatever
            // the file says. Nothing here clears flags for non-admins.
            if (user.IsAdmin)
            {
                user.CanManageInventory = true;
                user.CanManageBackups = true;
                user.CanDeleteData = true;
                user.CanEditIssuedRecords = true;
                user.CanManageSettings = true;
                user.CanEditTemplates = true;
                user.CanDeleteDocuments = true;
            }
        }

        return users.Where(user => !string.IsNullOrWhiteSpace(user.Login)).ToList();
    }

    private void SaveUsersInternal(List<UserAccount> users)
    {
        SaveJson(_usersPath, users);
    }

    private void ClearRememberedCredentialsInternal()
    {
        // Deleting only when the file exists makes repeated calls a no-op.
        if (File.Exists(_rememberedCredentialsPath))
        {
            File.Delete(_rememberedCredentialsPath);
        }
    }

    private List<CustomFormEntry> LoadCustomFormEntriesInternal(string formId)
    {
        // Each form keeps its entries in its own file. Missing ids get a new GUID, FormId is
        // trimmed and falls back to the requested formId, and a blank SavedAtIso becomes the
        // current time; these fixes stay in memory until a save.
        var entries = LoadJson<List<CustomFormEntry>>(GetCustomFormEntriesPath(formId)) ?? new List<CustomFormEntry>();
        foreach (var entry in entries)
        {
            entry.Id = string.IsNullOrWhiteSpace(entry.Id) ? Guid.NewGuid().ToString("N") : entry.Id;
            entry.FormId = string.IsNullOrWhiteSpace(entry.FormId) ? formId.Trim() : entry.FormId.Trim();
            entry.SavedAtIso = string.IsNullOrWhiteSpace(entry.SavedAtIso) ? DateTime.Now.ToString("O", CultureInfo.InvariantCulture) : entry.SavedAtIso;
            entry.Values = entry.Values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return entries;
    }

    private void SaveCustomFormEntriesInternal(string formId, List<CustomFormEntry> entries)
    {
        SaveJson(GetCustomFormEntriesPath(formId), entries);
    }

    private string GetCustomFormEntriesPath(string formId)
    {
        // The file name is the sanitized form id plus ".json" inside the custom form entries
        // directory; load and save both use this path.
        return Path.Combine(_customFormEntriesDirectory, SanitizeFileName(formId) + ".json");
    }

    /// <summary>
    /// The posted properties (names matched ignoring case) are laid over the stored settings, so
    /// whatever the page does not send is kept; the date and path of the last automatic backup
    /// never come from the page.
    /// </summary>
    public ProgramSettings SaveSettings(JsonObject posted)
    {
        // The whole read, merge and write sequence is held under _syncRoot, so two concurrent
        // saves cannot each merge into a stale copy and overwrite the other.
        lock (_syncRoot)
        {
            // The current settings are already normalized at this point. They are serialized with
            // JsonOptions, so the stored property names are the ones those options produce.
            var merged = JsonSerializer.SerializeToNode(LoadSettingsInternal(), JsonOptions)!.AsObject();
            foreach (var (name, value) in posted)
            {
                // A posted name only counts if it matches a stored name ignoring case; unknown
                // names give a null key and are skipped. The two backup keys are compared against
                // the stored spelling, so a posted name that differs only in case is excluded as
                // well.
                var key = merged.Select(property => property.Key).FirstOrDefault(stored => string.Equals(stored, name, StringComparison.OrdinalIgnoreCase));
                if (key is not null and not "lastAutoBackupAtIso" and not "lastAutoBackupPath")
                {
                    // DeepClone is needed because a JsonNode that still belongs to the posted
                    // object cannot be attached to a second parent.
                    merged[key] = value?.DeepClone();
                }
            }

            ProgramSettings settings;
            try
            {
                // Type mismatches such as text posted for a number raise JsonException, which
                // becomes an ArgumentException; a null result does too.
                settings = merged.Deserialize<ProgramSettings>(JsonOptions) ?? throw new ArgumentException("Brak danych ustawień.");
            }
            catch (JsonException)
            {
                throw new ArgumentException("Nieprawidłowe dane ustawień.");
            }

            // Normalizing after the merge turns posted values into allowed ones; for example a
            // posted SmsReminderDays of 0 is saved as 7.
            settings = NormalizeSettings(settings);
            SaveJson(_settingsPath, settings);
            return settings;
        }
    }

    /// <summary>
    /// Stores the contract and warranty texts in the settings; a blank text goes back to its
    /// default.
    /// </summary>
    public ProgramSettings SaveDocumentTemplates(DocumentTemplatesRequest request)
    {
        // A negative period is rejected before the lock is taken; 0 is accepted.
        if (request.WarrantyDefaultPeriodMonths < 0)
        {
            throw new ArgumentException("Okres gwarancji nie może być ujemny.");
        }

        lock (_syncRoot)
        {
            // A fresh ProgramSettings supplies the fallback texts, so a blank or whitespace field
            // goes back to that default; other texts are stored trimmed. The settings were
            // normalized on load and are written without normalizing again.
            var defaults = new ProgramSettings();
            var settings = LoadSettingsInternal();
            settings.ContractPrintTitle = string.IsNullOrWhiteSpace(request.ContractPrintTitle) ? defaults.ContractPrintTitle : request.ContractPrintTitle.Trim();
            settings.ContractDefaultTerms = string.IsNullOrWhiteSpace(request.ContractDefaultTerms) ? defaults.ContractDefaultTerms : request.ContractDefaultTerms.Trim();
            settings.ContractConfirmationText = string.IsNullOrWhiteSpace(request.ContractConfirmationText) ? defaults.ContractConfirmationText : request.ContractConfirmationText.Trim();
            settings.WarrantyPrintTitle = string.IsNullOrWhiteSpace(request.WarrantyPrintTitle) ? defaults.WarrantyPrintTitle : request.WarrantyPrintTitle.Trim();
            settings.WarrantyDefaultTerms = string.IsNullOrWhiteSpace(request.WarrantyDefaultTerms) ? defaults.WarrantyDefaultTerms : request.WarrantyDefaultTerms.Trim();
            settings.WarrantyDefaultPeriodMonths = request.WarrantyDefaultPeriodMonths;
            SaveJson(_settingsPath, settings);
            return settings;
        }
    }

    private static ProgramSettings NormalizeSettings(ProgramSettings settings)
    {
        // Mutates and returns the same instance. ProgramTitle and HelpCreator are always
        // overwritten, whatever was stored.
        settings.ProgramTitle = "Sydelin";
        settings.BusinessProfile = settings.BusinessProfile?.Trim() ?? string.Empty;
        // Modules are trimmed and lowercased, only the five known names are kept, and duplicates
        // are dropped; null entries become empty and fall out.
        settings.EnabledModules = (settings.EnabledModules ?? new List<string>())
            .Select(module => module?.Trim().ToLowerInvariant() ?? string.Empty)
            .Where(module => module == "inventory" || module == "goods" || module == "ksef" || module == "prints" || module == "calendar")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only digits are kept, so "123-456-78-90" becomes "1234567890".
        settings.KsefNip = new string((settings.KsefNip ?? string.Empty).Where(char.IsDigit).ToArray());
        // An allowed value comes back lowercased, so "Demo" becomes "demo", while anything else
        // becomes the default exactly as written, "PROD".
        settings.KsefEnvironment = NormalizeChoice(settings.KsefEnvironment, "PROD", "PROD", "DEMO", "TEST");
        settings.CompanyName = settings.CompanyName?.Trim() ?? string.Empty;
        settings.Address = settings.Address?.Trim() ?? string.Empty;
        settings.Phone = settings.Phone?.Trim() ?? string.Empty;
        settings.Nip = settings.Nip?.Trim() ?? string.Empty;
        settings.Regon = settings.Regon?.Trim() ?? string.Empty;
        settings.HelpCreator = FixedCreatorInfo;
        settings.ShowSmsReminders = settings.ShowSmsReminders ?? true;
        // Zero or negative reminder days fall back to 7; any positive value is kept unchecked.
        settings.SmsReminderDays = settings.SmsReminderDays <= 0 ? 7 : settings.SmsReminderDays;
        settings.InactivityLockMinutes = NormalizeInactivityLockMinutes(settings.InactivityLockMinutes);
        settings.ShowLogoOnPrint = settings.ShowLogoOnPrint ?? true;
        settings.ShowQrOnHandoverPrint = settings.ShowQrOnHandoverPrint ?? true;
        settings.ShowIntakeTermsOnPrint = settings.ShowIntakeTermsOnPrint ?? true;
        settings.IntakeTermsPlacement = NormalizeChoice(settings.IntakeTermsPlacement, "second-page", "off", "same-page", "second-page");
        // Hiding the intake terms forces the placement to "off", whatever placement was chosen
        // above.
        if (settings.ShowIntakeTermsOnPrint == false)
        {
            settings.IntakeTermsPlacement = "off";
        }
        settings.IntakePrintNote = settings.IntakePrintNote ?? string.Empty;
        settings.IntakeTermsText = string.IsNullOrWhiteSpace(settings.IntakeTermsText) ? DefaultIntakeTermsText : settings.IntakeTermsText.Trim();
        settings.HandoverPrintNote = string.IsNullOrWhiteSpace(settings.HandoverPrintNote) ? DefaultReviewPrompt : settings.HandoverPrintNote.Trim();
        settings.ReviewQrUrl = settings.ReviewQrUrl?.Trim() ?? string.Empty;
        settings.ReviewQrImageUrl = settings.ReviewQrImageUrl?.Trim() ?? string.Empty;
        settings.HandoverQrPosition = NormalizeChoice(settings.HandoverQrPosition, "left", "left", "right", "bottom");
        settings.FooterNote = string.IsNullOrWhiteSpace(settings.FooterNote) ? DefaultFooterNote : settings.FooterNote.Trim();
        settings.LogoDataUrl = settings.LogoDataUrl ?? string.Empty;
        settings.BackupTargetPath = string.IsNullOrWhiteSpace(settings.BackupTargetPath) ? string.Empty : settings.BackupTargetPath.Trim();
        settings.BackupDriveLabel = string.IsNullOrWhiteSpace(settings.BackupDriveLabel) ? "SYDELIN_BACKUP" : settings.BackupDriveLabel.Trim();
        settings.AutoBackupSchedule = NormalizeBackupSchedule(settings.AutoBackupSchedule);
        // Zero or negative warning days fall back to 3.
        settings.BackupWarningDays = settings.BackupWarningDays <= 0 ? 3 : settings.BackupWarningDays;
        settings.LastAutoBackupAtIso = settings.LastAutoBackupAtIso ?? string.Empty;
        settings.LastAutoBackupPath = settings.LastAutoBackupPath ?? string.Empty;
        settings.IntakeLogoPosition = NormalizeLogoPosition(settings.IntakeLogoPosition);
        settings.HandoverLogoPosition = NormalizeLogoPosition(settings.HandoverLogoPosition);
        // Categories are built first, reading the old flat IntakeTypeOptions only when no
        // categories exist. The flat list is then rebuilt from them, so it always follows the
        // categories. Swapping these two steps would lose the old options.
        settings.IntakeTypeCategories = NormalizeTypeCategories(
            settings.IntakeTypeCategories,
            settings.IntakeTypeOptions,
            "Telefon",
            "Laptop",
            "Komputer",
            "Tablet",
            "Inne");
        settings.IntakeTypeOptions = FlattenTypeCategories(settings.IntakeTypeCategories);
        settings.IntakeAccessoryOptions = NormalizeList(settings.IntakeAccessoryOptions, "Ladowarka", "Etui", "Okablowanie");
        settings.IntakePackagingOptions = NormalizeList(settings.IntakePackagingOptions, "Oryginalne", "Zastepcze", "Brak");
        settings.IntakeWarrantyOptions = NormalizeList(settings.IntakeWarrantyOptions, "Tak", "Nie");
        settings.HandoverWarrantyOptions = NormalizeList(settings.HandoverWarrantyOptions, "Brak", "14 dni", "1 miesiac", "3 miesiace", "6 miesiecy", "12 miesiecy");
        settings.CommonFaults = NormalizeList(settings.CommonFaults, "Nie uruchamia się", "Nie ładuje baterii", "Wolno działa", "Brak obrazu", "Uszkodzone gniazdo", "Zalany sprzęt", "Wymiana dysku");
        settings.CommonRepairs = NormalizeList(settings.CommonRepairs, "Diagnostyka", "Czyszczenie i konserwacja", "Wymiana dysku", "Instalacja systemu", "Wymiana gniazda", "Wymiana baterii", "Test końcowy");
        settings.RecordTags = NormalizeList(settings.RecordTags, "Pilne", "Gwarancyjne", "Reklamacja", "VIP", "Brak kontaktu", "Czeka na części", "Czeka na decyzję");
        settings.DeviceTypeProfiles = NormalizeDeviceProfiles(settings.DeviceTypeProfiles);
        // Sections keep the stored order, and any default section missing is appended at the end.
        // Unknown names are kept, so ["footer", "header"] becomes footer, header, then the other
        // defaults in order.
        settings.IntakePrintSectionOrder = NormalizePrintOrder(settings.IntakePrintSectionOrder, "header", "summary", "client", "organization", "device", "device-fields", "condition", "issue", "footer");
        settings.HandoverPrintSectionOrder = NormalizePrintOrder(settings.HandoverPrintSectionOrder, "header", "summary", "details", "organization", "device-fields", "work", "review", "footer");
        settings.BuiltInForms = NormalizeBuiltInForms(settings.BuiltInForms);
        settings.CustomForms = NormalizeCustomForms(settings.CustomForms);
        return settings;
    }

    private static string NormalizeChoice(string value, string defaultValue, params string[] allowedValues)
    {
        // The input is trimmed and lowercased before comparing. A match returns that lowercased
        // form; null or unknown input returns defaultValue unchanged.
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return allowedValues.Any(allowed => string.Equals(allowed, normalized, StringComparison.OrdinalIgnoreCase))
            ? normalized
            : defaultValue;
    }

    private static int NormalizeInactivityLockMinutes(int value)
    {
        // Only 0, 10, 15, 30 and 60 are kept; any other value, such as 20, becomes 30.
        return value switch
        {
            0 or 10 or 15 or 30 or 60 => value,
            _ => 30
        };
    }

    private static List<string> NormalizeList(List<string>? values, params string[] defaults)
    {
        // Defaults apply only when the list is null or empty. A list of only blank entries yields
        // an empty result, not the defaults. Entries are trimmed and deduplicated ignoring case,
        // keeping the first, so [" Etui", "etui", ""] becomes ["Etui"].
        var source = values is { Count: > 0 } ? values : defaults.ToList();
        return source
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<string> NormalizePrintOrder(List<string>? values, params string[] defaults)
    {
        var normalized = NormalizeList(values, defaults);
        // Contains ignores case, so a stored "Header" counts as present and "header" is not
        // appended again.
        foreach (var fallback in defaults)
        {
            if (!normalized.Contains(fallback, StringComparer.OrdinalIgnoreCase))
            {
                normalized.Add(fallback);
            }
        }

        return normalized;
    }

    private static string NormalizeBackupSchedule(string? value)
    {
        // Null or unrecognised schedules, including a blank string, become "daily-close".
        return value?.Trim().ToLowerInvariant() switch
        {
            "off" => "off",
            "each-start" => "each-start",
            "each-close" => "each-close",
            "daily-start" => "daily-start",
            "weekly-start" => "weekly-start",
            "weekly-close" => "weekly-close",
            _ => "daily-close"
        };
    }

    private static List<DeviceTypeProfile> NormalizeDeviceProfiles(List<DeviceTypeProfile>? profiles)
    {
        var defaults = new List<DeviceTypeProfile>
        {
            new() { TypeName = "Laptop", Fields = new List<string> { "Procesor", "RAM", "Dysk", "Zasilacz" } },
            new() { TypeName = "Telefon", Fields = new List<string> { "IMEI", "Kolor", "Pamięć", "Blokada ekranu" } },
            new() { TypeName = "Tablet", Fields = new List<string> { "IMEI", "Pamięć", "Etui", "Rysik" } },
            new() { TypeName = "Drukarka", Fields = new List<string> { "Licznik stron", "Toner", "Interfejs", "Format" } },
            new() { TypeName = "Inne", Fields = new List<string> { "Opis", "Wyposażenie", "Uwagi" } }
        };

        // The built-in profiles are used only when none are stored. Profiles with a blank type
        // name are dropped and field lists are normalized. When two type names match ignoring
        // case, the first one kept wins.
        var source = profiles is { Count: > 0 } ? profiles : defaults;
        return source
            .Select(profile => new
            {
                profile,
                typeName = profile.TypeName?.Trim() ?? string.Empty
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.typeName))
            .Select(item => new DeviceTypeProfile
            {
                TypeName = item.typeName,
                Fields = NormalizeList(item.profile?.Fields)
            })
            .GroupBy(profile => profile.TypeName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    private static List<TypeCategoryDefinition> NormalizeTypeCategories(List<TypeCategoryDefinition>? categories, List<string>? fallbackValues, params string[] defaults)
    {
        // When no categories exist, the fallback values (or the defaults, if those are empty)
        // become categories with no items. Names are trimmed, items normalized, and categories
        // with blank names dropped.
        var source = categories is { Count: > 0 }
            ? categories
            : NormalizeList(fallbackValues, defaults).Select(value => new TypeCategoryDefinition { Name = value, Items = new List<string>() }).ToList();

        return source
            .Select(category => new TypeCategoryDefinition
            {
                Name = category.Name?.Trim() ?? string.Empty,
                Items = NormalizeList(category.Items)
            })
            .Where(category => !string.IsNullOrWhiteSpace(category.Name))
            .ToList();
    }

    private static List<string> FlattenTypeCategories(List<TypeCategoryDefinition>? categories)
    {
        // A category with items expands to "Name / item" entries, so "Telefon" with items ["A",
        // "B"] gives "Telefon / A" and "Telefon / B". A category without items gives its name
        // alone. Duplicates are removed ignoring case.
        return (categories ?? new List<TypeCategoryDefinition>())
            .SelectMany(category => category.Items is { Count: > 0 }
                ? category.Items.Select(item => $"{category.Name} / {item}")
                : new[] { category.Name })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string NormalizeLogoPosition(string value)
    {
        // Only "left", in any case and with surrounding spaces, stays "left"; everything else,
        // null included, becomes "right".
        return string.Equals(value?.Trim(), "left", StringComparison.OrdinalIgnoreCase) ? "left" : "right";
    }
}
