/*
 * Keeps user-defined tables, custom form entries and per-order metadata as JSON, and merges intake
 * records, handover records and metadata into service record summaries. Every public method here
 * takes `_syncRoot` before it loads, changes and rewrites a file. The private helpers take no lock
 * of their own. `GetAllRecordsLocked` collects order numbers from intake records, handover records
 * and metadata file names, loads the metadata for each number, merges each set through
 * `MergeRecords`, and then flags repeated issues. It caches the resulting list until
 * `InvalidateRecordCache` bumps the version counter, which `SaveRecordMetadata` does after
 * writing.
 */
using System.Data;
using System.Globalization;
using System.IO;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    /// <summary>
    /// Inserts or updates a table matched by id, ignoring case. When the request has no id, the id
    /// is built from the name. Columns are trimmed, blank ones are dropped, and duplicates are
    /// removed ignoring case, keeping the first spelling: `[" A ", "a", "", "B"]` becomes `["A",
    /// "B"]`.
    /// </summary>
    public CustomTableDefinition SaveCustomTable(CustomTableSaveRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Podaj nazwę tabeli.");
        }

        // The whole table list is loaded, changed and rewritten as one unit, so two concurrent
        // saves cannot each overwrite the other's change.
        lock (_syncRoot)
        {
            var tables = LoadCustomTablesInternal();
            var id = string.IsNullOrWhiteSpace(request.Id) ? BuildTableId(request.Name) : request.Id.Trim();
            var columns = request.Columns
                .Where(column => !string.IsNullOrWhiteSpace(column))
                .Select(column => column.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty column list is rejected before any new table is added or anything is
            // written.
            if (!columns.Any())
            {
                throw new ArgumentException("Dodaj przynajmniej jedną kolumnę.");
            }

            var table = tables.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
            if (table is null)
            {
                table = new CustomTableDefinition
                {
                    Id = id,
                    Rows = new List<CustomTableRow>()
                };
                tables.Add(table);
            }

            table.Name = request.Name.Trim();
            table.Columns = columns;
            table.UpdatedAt = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);

            // `TryAdd` gives existing rows an empty value for each newly listed column and leaves
            // current values alone. Values under columns that are no longer listed stay in the row
            // dictionaries.
            foreach (var row in table.Rows)
            {
                foreach (var column in table.Columns)
                {
                    row.Values.TryAdd(column, string.Empty);
                }
            }

            // The full list is written back, including tables this request did not touch.
            SaveCustomTablesInternal(tables);
            return table;
        }
    }

    /// <summary>
    /// Replaces every row of the table, so rows left out of the request are dropped. Each row's
    /// values are projected onto `table.Columns`: unknown keys are discarded, and missing or null
    /// values become empty. With columns `[A, B]`, the values `{A: "1", C: "x"}` become `{A: "1",
    /// B: ""}`. A row without an id gets a new GUID in 32-hex-digit `"N"` form.
    /// </summary>
    public CustomTableDefinition SaveTableRows(CustomTableRowsSaveRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.TableId))
        {
            throw new ArgumentException("Brakuje identyfikatora tabeli.");
        }

        lock (_syncRoot)
        {
            var tables = LoadCustomTablesInternal();
            var table = tables.FirstOrDefault(item => string.Equals(item.Id, request.TableId, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Nie znaleziono tabeli.");

            table.Rows = request.Rows
                .Select(row => new CustomTableRow
                {
                    Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id,
                    Values = table.Columns.ToDictionary(
                        column => column,
                        column => row.Values.TryGetValue(column, out var value) ? value ?? string.Empty : string.Empty)
                })
                .ToList();
            table.UpdatedAt = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);

            SaveCustomTablesInternal(tables);
            return table;
        }
    }

    /// <summary>
    /// Removes every table whose id matches, ignoring case. An unknown id still rewrites the file
    /// and returns the same success message.
    /// </summary>
    public ApiMessageResponse DeleteCustomTable(CustomTableDeleteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.TableId))
        {
            throw new ArgumentException("Brakuje identyfikatora tabeli.");
        }

        lock (_syncRoot)
        {
            var tables = LoadCustomTablesInternal();
            tables.RemoveAll(item => string.Equals(item.Id, request.TableId, StringComparison.OrdinalIgnoreCase));
            SaveCustomTablesInternal(tables);
            return new ApiMessageResponse("Tabela została usunięta.");
        }
    }

    /// <summary>
    /// A blank form id returns an empty list without reading anything. Otherwise the 25 newest
    /// entries by `SavedAtIso` are returned. Entries whose date does not parse sort as
    /// `DateTime.MinValue`, so they fall to the end.
    /// </summary>
    public List<CustomFormEntry> GetCustomFormEntries(string formId)
    {
        if (string.IsNullOrWhiteSpace(formId))
        {
            return new List<CustomFormEntry>();
        }

        lock (_syncRoot)
        {
            return LoadCustomFormEntriesInternal(formId)
                .OrderByDescending(entry => ParseIsoDate(entry.SavedAtIso) ?? DateTime.MinValue)
                .Take(25)
                .ToList();
        }
    }

    /// <summary>
    /// Stores one submission of a form defined in settings. Only the form's own field ids are kept,
    /// each trimmed. Extra keys are ignored, and fields that are absent or null are stored as empty
    /// strings.
    /// </summary>
    public ApiMessageResponse SaveCustomFormEntry(CustomFormEntrySaveRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.FormId))
        {
            throw new ArgumentException("Brakuje identyfikatora formularza.");
        }

        lock (_syncRoot)
        {
            var settings = LoadSettingsInternal();
            var form = settings.CustomForms.FirstOrDefault(item => string.Equals(item.Id, request.FormId, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Nie znaleziono formularza.");
            // The fallback dictionary ignores case, but a supplied dictionary is looked up with
            // whatever comparer it was built with.
            var values = request.Values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Two field ids that are equal ignoring case would make `ToDictionary` throw
            // `ArgumentException`.
            var normalized = form.Fields.ToDictionary(
                field => field.Id,
                field => values.TryGetValue(field.Id, out var value) ? value?.Trim() ?? string.Empty : string.Empty,
                StringComparer.OrdinalIgnoreCase);
            var entries = LoadCustomFormEntriesInternal(form.Id);
            // The new entry goes to the front, and the list is then cut to its first 500 items, so
            // with newest-first storage the oldest entries are the ones lost.
            entries.Insert(0, new CustomFormEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                FormId = form.Id,
                SavedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                Values = normalized
            });
            SaveCustomFormEntriesInternal(form.Id, entries.Take(500).ToList());
            return new ApiMessageResponse("Formularz zapisany.");
        }
    }

    /// <summary>
    /// Returns null only when there is no intake, no handover and the metadata carries no order
    /// number. For shared fields the intake value generally wins over the handover value, while
    /// warranty prefers the handover and `GwarancjaPrzyjecia` keeps the intake's value.
    /// </summary>
    private static ServiceRecordSummary? MergeRecords(IntakeRecord? intake, HandoverRecord? handover, RecordMetadata metadata, ProgramSettings settings)
    {
        if (intake is null && handover is null && string.IsNullOrWhiteSpace(metadata.NumerZlecenia))
        {
            return null;
        }

        var status = ResolveStatus(metadata.ManualStatus, handover is not null);
        // The status change time falls back in this order: the metadata timestamp, the handover
        // date, the intake date, then the current time.
        var statusChangedAt = ParseIsoDate(metadata.StatusChangedAtIso) ?? handover?.SortDate ?? intake?.SortDate ?? DateTime.Now;
        // A follow-up reminder is due only for status `"Wydane"` and only when `ShowSmsReminders`
        // is not explicitly false; null counts as enabled. For example, a change at day D 10:00
        // with `SmsReminderDays` of 14 is due at D+14 10:00. It is pending from then until
        // `ReminderHandledAtIso` parses.
        var reminderDue = status == "Wydane" && settings.ShowSmsReminders != false
            ? statusChangedAt.AddDays(settings.SmsReminderDays)
            : (DateTime?)null;
        var reminderHandledAt = ParseIsoDate(metadata.ReminderHandledAtIso);
        var reminderPending = reminderDue is not null && reminderDue <= DateTime.Now && reminderHandledAt is null;
        var customReminderAt = ParseIsoDate(metadata.CustomReminderAtIso);
        var customReminderHandledAt = ParseIsoDate(metadata.CustomReminderHandledAtIso);
        // A custom reminder is pending once its time has passed and no handled time parses. It is
        // independent of status.
        var customReminderPending = customReminderAt is not null && customReminderAt <= DateTime.Now && customReminderHandledAt is null;
        var editedAt = ParseIsoDate(metadata.EditedAtIso);
        // The sort date prefers the intake date, so a record keeps its place in the list after a
        // handover is added.
        var sortDate = intake?.SortDate ?? handover?.SortDate ?? statusChangedAt;
        var clientName = intake?.Klient ?? handover?.Klient ?? string.Empty;
        // A blank intake client type falls back to the handover's value. Anything other than
        // `"company"` (ignoring case), including an empty value, becomes `"person"`.
        var clientType = string.IsNullOrWhiteSpace(intake?.TypKlienta) ? handover?.TypKlienta ?? string.Empty : intake.TypKlienta;
        if (!string.Equals(clientType, "company", StringComparison.OrdinalIgnoreCase))
        {
            clientType = "person";
        }
        var clientNip = string.IsNullOrWhiteSpace(intake?.NipKlienta) ? handover?.NipKlienta ?? string.Empty : intake.NipKlienta;
        var phone = intake?.Telefon ?? handover?.Telefon ?? string.Empty;
        var email = intake?.Email ?? handover?.Email ?? string.Empty;
        var dataPrzyjecia = intake?.DataPrzyjecia ?? string.Empty;
        var dataZakonczenia = handover?.DataZakonczenia ?? string.Empty;
        var deviceType = intake?.TypSprzetu ?? handover?.TypSprzetu ?? string.Empty;
        var producent = intake?.Producent ?? string.Empty;
        var model = intake?.Model ?? string.Empty;
        var serialNumber = intake?.NumerSeryjny ?? string.Empty;
        var warranty = handover?.Gwarancja ?? intake?.Gwarancja ?? string.Empty;
        var visualState = intake?.StanWizualny ?? string.Empty;
        var packaging = intake?.Opakowanie ?? string.Empty;
        var accessories = intake?.Akcesoria ?? string.Empty;
        var returnChecklist = intake?.ReturnChecklist ?? string.Empty;
        var passwordsAndLocks = intake?.PasswordsAndLocks ?? string.Empty;
        var disposalConsent = intake?.DisposalConsent ?? false;
        var usterka = intake?.Usterka ?? string.Empty;
        var estimatedRepairPrice = intake?.EstimatedRepairPrice ?? 0m;
        var zakresPrac = handover?.ZakresPrac ?? string.Empty;
        var pickupWithoutRepair = handover?.PickupWithoutRepair ?? false;
        var repairRefusalReason = handover?.RepairRefusalReason ?? string.Empty;
        var wystawil = handover?.Wystawil ?? string.Empty;

        // `ReminderPending` combines both kinds of reminder, while `FollowUpReminderPending`
        // reflects only the status-based one. `StatusKey` maps `"Wydane"` to `"issued"` and every
        // other status to `"open"`.
        return new ServiceRecordSummary
        {
            NumerZlecenia = intake?.NumerZlecenia ?? handover?.NumerZlecenia ?? metadata.NumerZlecenia ?? string.Empty,
            Klient = clientName,
            TypKlienta = clientType,
            NipKlienta = clientNip,
            Telefon = phone,
            Email = email,
            DataPrzyjecia = dataPrzyjecia,
            DataZakonczenia = dataZakonczenia,
            TypSprzetu = deviceType,
            Producent = producent,
            Model = model,
            NumerSeryjny = serialNumber,
            Gwarancja = warranty,
            GwarancjaPrzyjecia = intake?.Gwarancja ?? string.Empty,
            StanWizualny = visualState,
            Opakowanie = packaging,
            Akcesoria = accessories,
            ReturnChecklist = returnChecklist,
            PasswordsAndLocks = passwordsAndLocks,
            DisposalConsent = disposalConsent,
            Usterka = usterka,
            EstimatedRepairPrice = estimatedRepairPrice,
            ZakresPrac = zakresPrac,
            PickupWithoutRepair = pickupWithoutRepair,
            RepairRefusalReason = repairRefusalReason,
            HasHandover = handover is not null,
            Status = status,
            StatusKey = status == "Wydane" ? "issued" : "open",
            Wystawil = wystawil,
            SortDate = sortDate,
            ReminderPending = reminderPending || customReminderPending,
            FollowUpReminderPending = reminderPending,
            ReminderDueText = reminderDue?.ToString("dd.MM.yyyy HH:mm", PolishCulture) ?? string.Empty,
            ReminderEnabled = settings.ShowSmsReminders != false,
            CustomReminderAtIso = metadata.CustomReminderAtIso ?? string.Empty,
            CustomReminderText = metadata.CustomReminderText ?? string.Empty,
            CustomReminderPending = customReminderPending,
            CustomReminderCompleted = customReminderHandledAt is not null,
            IntakeEdited = editedAt is not null,
            EditedAtText = editedAt?.ToString("dd.MM.yyyy HH:mm", PolishCulture) ?? string.Empty,
            EditedBy = metadata.EditedBy ?? string.Empty,
            Tag = metadata.Tag ?? string.Empty,
            InternalNote = metadata.InternalNote ?? string.Empty,
            PlannedAtText = ParseIsoDate(metadata.PlannedAtIso)?.ToString("dd.MM.yyyy HH:mm", PolishCulture) ?? string.Empty,
            PlannedAtIso = metadata.PlannedAtIso ?? string.Empty,
            DeviceFields = metadata.DeviceFields ?? new Dictionary<string, string>()
        };
    }

    /// <summary>
    /// Returns a fresh `RecordMetadata` when the path is rejected or `LoadJson` yields null. It
    /// fills the order number when that is blank and guarantees non-null `DeviceFields` and
    /// `History`, so callers can use them without checks.
    /// </summary>
    private RecordMetadata LoadMetadata(string numerZlecenia)
    {
        var path = GetMetadataPath(numerZlecenia);
        var metadata = (path is null ? null : LoadJson<RecordMetadata>(path))
            ?? new RecordMetadata();

        metadata.NumerZlecenia = string.IsNullOrWhiteSpace(metadata.NumerZlecenia) ? numerZlecenia : metadata.NumerZlecenia;
        metadata.DeviceFields ??= new Dictionary<string, string>();
        metadata.History ??= new List<RecordHistoryEntry>();

        return metadata;
    }

    /// <summary>
    /// Metadata with a blank order number is silently not saved. A number whose file would fall
    /// outside the metadata directory throws instead.
    /// </summary>
    private void SaveMetadata(RecordMetadata metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata.NumerZlecenia))
        {
            return;
        }

        var path = GetMetadataPath(metadata.NumerZlecenia)
            ?? throw new ArgumentException("Nieprawidłowy numer zlecenia.");
        SaveJson(path, metadata);
    }

    /// <summary>
    /// Builds `{number}.json` under the metadata directory, or under the current directory when
    /// none is set, and returns null when the resolved path escapes that directory. For example,
    /// `"../x"` resolves into the parent directory and is rejected. Adding the separator to the
    /// prefix stops a sibling directory such as `meta2` from matching `meta`.
    /// </summary>
    private string? GetMetadataPath(string numerZlecenia)
    {
        var baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(_metadataDirectory) ? "." : _metadataDirectory);
        var path = Path.GetFullPath(Path.Combine(baseDirectory, $"{numerZlecenia}.json"));
        var prefix = Path.EndsInDirectorySeparator(baseDirectory) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// Returns the history newest first by parsed time. Entries whose time does not parse go last.
    /// </summary>
    public List<RecordHistoryEntry> GetRecordHistory(string numerZlecenia)
    {
        if (string.IsNullOrWhiteSpace(numerZlecenia))
        {
            return new List<RecordHistoryEntry>();
        }

        lock (_syncRoot)
        {
            return LoadMetadata(numerZlecenia)
                .History
                .OrderByDescending(entry => ParseIsoDate(entry.AtIso) ?? DateTime.MinValue)
                .ToList();
        }
    }

    /// <summary>
    /// Overwrites the tag, internal note, planned time and device fields; null device fields become
    /// an empty dictionary. It logs one history entry with the tag as `To` and the note as `Note`,
    /// then saves the metadata and the caller's private note. The record cache is invalidated
    /// before the record is read back, so the returned summary reflects these changes.
    /// </summary>
    public ServiceRecordSummary SaveRecordMetadata(RecordMetadataSaveRequest request, UserSummary? currentUser)
    {
        if (string.IsNullOrWhiteSpace(request.NumerZlecenia))
        {
            throw new ArgumentException("Brakuje numeru zlecenia.");
        }

        lock (_syncRoot)
        {
            var metadata = LoadMetadata(request.NumerZlecenia);
            metadata.NumerZlecenia = request.NumerZlecenia;
            metadata.Tag = request.Tag?.Trim() ?? string.Empty;
            metadata.InternalNote = request.InternalNote?.Trim() ?? string.Empty;
            metadata.PlannedAtIso = request.PlannedAtIso?.Trim() ?? string.Empty;
            metadata.DeviceFields = request.DeviceFields ?? new Dictionary<string, string>();
            AddHistory(metadata, currentUser, "Zaktualizowano opis wewnętrzny", string.Empty, metadata.Tag, metadata.InternalNote);
            SaveMetadata(metadata);
            SaveUserRecordPrivateNote(request.NumerZlecenia, request.PrivateNote ?? string.Empty, currentUser);
            InvalidateRecordCache();
            return GetRecord(request.NumerZlecenia) ?? throw new InvalidOperationException("Nie udało się odczytać zlecenia.");
        }
    }

    /// <summary>
    /// Reads the caller's own note for the trimmed order number, ignoring case. It returns an empty
    /// string when there is none.
    /// </summary>
    public RecordPrivateNoteResponse GetRecordPrivateNote(string numerZlecenia, UserSummary? currentUser)
    {
        if (string.IsNullOrWhiteSpace(numerZlecenia))
        {
            throw new ArgumentException("Brakuje numeru zlecenia.");
        }

        lock (_syncRoot)
        {
            var notes = LoadUserRecordPrivateNotes(currentUser);
            var note = notes.TryGetValue(numerZlecenia.Trim(), out var value) ? value : string.Empty;
            return new RecordPrivateNoteResponse(numerZlecenia.Trim(), note ?? string.Empty);
        }
    }

    /// <summary>
    /// Notes are kept in one file per user, keyed by the trimmed order number. A blank note deletes
    /// the key rather than storing an empty string.
    /// </summary>
    private void SaveUserRecordPrivateNote(string numerZlecenia, string note, UserSummary? currentUser)
    {
        var path = GetUserPrivateNotesPath(currentUser);
        var notes = LoadUserRecordPrivateNotes(currentUser);
        var normalizedNumber = numerZlecenia.Trim();
        var normalizedNote = note.Trim();
        if (string.IsNullOrWhiteSpace(normalizedNote))
        {
            notes.Remove(normalizedNumber);
        }
        else
        {
            notes[normalizedNumber] = normalizedNote;
        }

        SaveJson(path, notes);
    }

    /// <summary>
    /// The deserialized dictionary is copied into one with a case-insensitive comparer, so that
    /// `"Z1"` and `"z1"` find the same note.
    /// </summary>
    private Dictionary<string, string> LoadUserRecordPrivateNotes(UserSummary? currentUser)
    {
        var notes = LoadJson<Dictionary<string, string>>(GetUserPrivateNotesPath(currentUser));
        return notes is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(notes, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prepends the entry so history stays newest first, then keeps only the first 200, dropping
    /// the oldest. The user shown is `"Program"` when there is no user, otherwise the display name,
    /// falling back to the login.
    /// </summary>
    private static void AddHistory(RecordMetadata metadata, UserSummary? currentUser, string action, string from, string to, string note)
    {
        metadata.History ??= new List<RecordHistoryEntry>();
        metadata.History.Insert(0, new RecordHistoryEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            AtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
            User = currentUser is null ? "Program" : string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
            Action = action,
            From = from ?? string.Empty,
            To = to ?? string.Empty,
            Note = note ?? string.Empty
        });

        if (metadata.History.Count > 200)
        {
            metadata.History = metadata.History.Take(200).ToList();
        }
    }

    /// <summary>
    /// The cache is reused while its snapshot version equals the current version. For each order
    /// number, only the intake or handover record with the latest `SortDate` is kept.
    /// </summary>
    private List<ServiceRecordSummary> GetAllRecordsLocked()
    {
        if (_cachedRecords is not null && _recordCacheSnapshotVersion == _recordCacheVersion)
        {
            return _cachedRecords;
        }

        var intakeRecords = GetIntakeRecords();
        var handoverRecords = ReadHandoverRecords();
        var intakeByNumber = intakeRecords
            .GroupBy(record => record.NumerZlecenia, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.SortDate).First(), StringComparer.OrdinalIgnoreCase);
        var handoverByNumber = handoverRecords
            .GroupBy(record => record.NumerZlecenia, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.SortDate).First(), StringComparer.OrdinalIgnoreCase);

        var allNumbers = new HashSet<string>(intakeByNumber.Keys, StringComparer.OrdinalIgnoreCase);
        allNumbers.UnionWith(handoverByNumber.Keys);

        // A metadata file alone adds its name as an order number, so a record with only metadata
        // still appears in the list.
        foreach (var metadataFile in Directory.GetFiles(_metadataDirectory, "*.json", SearchOption.TopDirectoryOnly))
        {
            allNumbers.Add(Path.GetFileNameWithoutExtension(metadataFile));
        }

        var settings = LoadSettingsInternal();
        // Settings are loaded once and shared by every merge in this pass. The merged list is
        // sorted newest first by `SortDate`.
        _cachedRecords = allNumbers
            .Select(number =>
            {
                intakeByNumber.TryGetValue(number, out var intake);
                handoverByNumber.TryGetValue(number, out var handover);
                var metadata = LoadMetadata(number);
                return MergeRecords(intake, handover, metadata, settings);
            })
            .Where(record => record is not null)
            .Cast<ServiceRecordSummary>()
            .OrderByDescending(record => record.SortDate)
            .ToList();
        // Repeated issues are marked after sorting. The snapshot version is recorded only once the
        // list is complete.
        _cachedRecords = MarkRepeatedIssues(_cachedRecords);
        _recordCacheSnapshotVersion = _recordCacheVersion;

        return _cachedRecords;
    }

    /// <summary>
    /// Bumping the version and resetting the snapshot to -1 makes the next `GetAllRecordsLocked`
    /// call rebuild the list from disk.
    /// </summary>
    private void InvalidateRecordCache()
    {
        _recordCacheVersion++;
        _recordCacheSnapshotVersion = -1;
        _cachedRecords = null;
    }

    /// <summary>
    /// A key seen more than once, ignoring case, marks every record that carries it. Records with a
    /// blank key are never flagged. For example, serials `"X1"` and `" x1 "` yield `"sn:X1"` and
    /// `"sn:x1"`, which are equal ignoring case, so both records are flagged.
    /// </summary>
    private static List<ServiceRecordSummary> MarkRepeatedIssues(List<ServiceRecordSummary> records)
    {
        var repeatedKeys = records
            .Select(BuildRepeatedIssueKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .GroupBy(key => key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return records
            .Select(record => CloneRecord(record, repeatedKeys.Contains(BuildRepeatedIssueKey(record))))
            .ToList();
    }

    /// <summary>
    /// The trimmed serial number takes priority. Without one, both client and model are required:
    /// client `"K"` with model `"M"` gives `"model:K|M"`, while a missing client gives an empty
    /// key.
    /// </summary>
    private static string BuildRepeatedIssueKey(ServiceRecordSummary record)
    {
        var serialNumber = record.NumerSeryjny?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            return "sn:" + serialNumber;
        }

        var model = record.Model?.Trim() ?? string.Empty;
        var client = record.Klient?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(client)
            ? string.Empty
            : "model:" + client + "|" + model;
    }
}
