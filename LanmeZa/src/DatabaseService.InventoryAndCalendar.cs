/*
 * Keeps the workshop's stock, purchase invoices, KP/WZ goods documents and per-user calendars in
 * JSON files, and decides which per-user files go into backups and imports. Each public method
 * does its file work inside a lock on _syncRoot, so a load, change and save cannot interleave with
 * another such call in this process. Inventory is always read through LoadInventoryInternal, which
 * tidies the rows. Stock changes are followed by a movement entry, and the movements file keeps
 * only the 1000 newest. The backup helpers recognise calendar and private-note files by name, so a
 * non-admin's archive or import keeps only that user's own files.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    /// <summary>
    /// Validates the invoice, merges its lines into stock, logs one movement per line and stores
    /// the invoice. A KSeF invoice that is already stored can be sent again, and only its new lines
    /// are taken in.
    /// </summary>
    public PurchaseInvoiceSaveResponse SavePurchaseInvoice(PurchaseInvoice invoice, UserSummary currentUser)
    {
        if (invoice == null || string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
        {
            throw new ArgumentException("Podaj numer faktury.");
        }

        // Lines with no name, or with a quantity outside (0, 100000000], are dropped without an
        // error. Negative prices become 0, a blank unit becomes "szt." and the VAT rate is
        // normalised. For example, lines with quantities 0, 5 and -2 leave only the line with 5.
        var importedLines = (invoice.Items ?? [])
            .Where(line => !string.IsNullOrWhiteSpace(line.Name) && line.Quantity > 0 && line.Quantity <= 100000000)
            .Select(line => new PurchaseInvoiceLine
            {
                SourceLineId = line.SourceLineId?.Trim() ?? string.Empty,
                Name = line.Name.Trim(),
                Code = line.Code?.Trim() ?? string.Empty,
                Category = line.Category?.Trim() ?? string.Empty,
                Unit = string.IsNullOrWhiteSpace(line.Unit) ? "szt." : line.Unit.Trim(),
                Quantity = line.Quantity,
                NetPrice = Math.Max(0, line.NetPrice),
                GrossPrice = Math.Max(0, line.GrossPrice),
                SalePrice = Math.Max(0, line.SalePrice),
                VatRate = NormalizeVatRate(line.VatRate)
            })
            .ToList();

        if (importedLines.Count == 0)
        {
            throw new ArgumentException("Dodaj co najmniej jedną pozycję z nazwą i ilością większą od zera.");
        }

        lock (_syncRoot)
        {
            // The invoice list is read inside the lock, so the duplicate check and the later
            // insert act on the same snapshot.
            var invoices = LoadJson<List<PurchaseInvoice>>(_purchaseInvoicesPath) ?? [];
            var invoiceNumber = invoice.InvoiceNumber.Trim();
            var supplierNip = invoice.SupplierNip?.Trim() ?? string.Empty;
            var ksefNumber = invoice.KsefNumber?.Trim() ?? string.Empty;
            var isKsef = string.Equals(invoice.Source, "ksef", StringComparison.OrdinalIgnoreCase);
            // Two invoices count as the same when they share a non-empty KSeF number, or when they
            // share an invoice number and supplier NIP, ignoring case. A missing NIP on either
            // side compares as an empty string, so two invoices without a NIP but with the same
            // number match.
            var existingInvoice = invoices.FirstOrDefault(existing =>
                (!string.IsNullOrWhiteSpace(ksefNumber) && string.Equals(existing.KsefNumber, ksefNumber, StringComparison.OrdinalIgnoreCase))
                || (string.Equals(existing.InvoiceNumber, invoiceNumber, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(existing.SupplierNip ?? string.Empty, supplierNip, StringComparison.OrdinalIgnoreCase)));

            // A duplicate is refused unless both the incoming and the stored invoice come from
            // KSeF. In that case the code continues with a partial import of the lines not yet
            // taken in.
            if (existingInvoice != null && (!isKsef || !string.Equals(existingInvoice.Source, "ksef", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Ta faktura została już wprowadzona do magazynu.");
            }

            if (existingInvoice != null)
            {
                // Lines already recorded on the stored invoice are removed using
                // SameImportedInvoiceLine. If every selected line was taken in earlier, the call
                // fails instead of saving nothing.
                importedLines = importedLines
                    .Where(line => !(existingInvoice.Items ?? []).Any(importedLine => SameImportedInvoiceLine(importedLine, line)))
                    .ToList();
                if (importedLines.Count == 0)
                {
                    throw new ArgumentException("Wszystkie wybrane pozycje z tej faktury zostały już przyjęte do magazynu.");
                }
            }

            // The stock is loaded only after all checks have passed, so a refused invoice reads
            // and writes no stock.
            var inventory = LoadInventoryInternal();
            var added = 0;
            var updated = 0;
            foreach (var line in importedLines)
            {
                // A stock item is matched by code first, compared ordinally without case. If no
                // code is given or no item has that code, it is matched by name, compared without
                // case under the current culture. The first match wins.
                var target = !string.IsNullOrWhiteSpace(line.Code)
                    ? inventory.FirstOrDefault(candidate => string.Equals(candidate.Code, line.Code, StringComparison.OrdinalIgnoreCase))
                    : null;
                target ??= inventory.FirstOrDefault(candidate => string.Equals(candidate.Name, line.Name, StringComparison.CurrentCultureIgnoreCase));

                if (target == null)
                {
                    // A new item starts at quantity 0 and minimum 0. The line quantity is added to
                    // it below, in the same way as for an existing item.
                    target = new InventoryItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = line.Name,
                        Code = line.Code,
                        Category = line.Category,
                        Unit = line.Unit,
                        Quantity = 0,
                        MinQuantity = 0,
                        VatRate = line.VatRate,
                        SalePrice = line.SalePrice
                    };
                    inventory.Add(target);
                    added++;
                }
                else
                {
                    // After the filter and projection, every line has a name and a unit, so both
                    // overwrite the item's values. Code and category are only filled in when the
                    // item has none.
                    if (!string.IsNullOrWhiteSpace(line.Name)) target.Name = line.Name;
                    if (string.IsNullOrWhiteSpace(target.Code)) target.Code = line.Code;
                    if (string.IsNullOrWhiteSpace(target.Category)) target.Category = line.Category;
                    if (!string.IsNullOrWhiteSpace(line.Unit)) target.Unit = line.Unit;
                    updated++;
                }

                // The quantity accumulates, but the prices are replaced by this line's prices. If
                // no gross price is given, it is derived from net and VAT: net 10.00 at 23 gives
                // 10.00 × 1.23 = 12.30. The sale price changes only when the line carries a
                // positive one.
                target.Quantity += line.Quantity;
                target.NetPrice = line.NetPrice;
                target.VatRate = line.VatRate;
                target.GrossPrice = line.GrossPrice > 0
                    ? line.GrossPrice
                    : Math.Round(line.NetPrice * (1 + (line.VatRate / 100m)), 2);
                if (line.SalePrice > 0) target.SalePrice = line.SalePrice;
                target.UpdatedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
                // AddInventoryMovement reads and writes the movements file once for each line.
                AddInventoryMovement(target, currentUser, "Przyjęcie z faktury", line.Quantity, string.Empty, $"Faktura {invoiceNumber}");
            }

            // Stock is written first and the invoice list after it.
            SaveInventoryInternal(inventory);
            // A repeated KSeF import adds the new lines to the stored invoice and adds to its
            // counters. The import time and importing user are replaced with those of this call.
            if (existingInvoice != null)
            {
                existingInvoice.Items ??= [];
                existingInvoice.Items.AddRange(importedLines);
                existingInvoice.AddedItems += added;
                existingInvoice.UpdatedItems += updated;
                existingInvoice.ImportedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
                existingInvoice.ImportedBy = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName;
            }
            else
            {
                // Invoices without the "ksef" source are stored as "manual". A blank KSeF
                // environment becomes "PROD", and any other value is upper-cased. Items and
                // DocumentItems are set to the same list instance.
                var stored = new PurchaseInvoice
                {
                    Id = Guid.NewGuid().ToString("N"),
                    InvoiceNumber = invoiceNumber,
                    KsefNumber = ksefNumber,
                    InvoiceHash = invoice.InvoiceHash?.Trim() ?? string.Empty,
                    KsefEnvironment = string.IsNullOrWhiteSpace(invoice.KsefEnvironment) ? "PROD" : invoice.KsefEnvironment.Trim().ToUpperInvariant(),
                    IssueDateIso = invoice.IssueDateIso?.Trim() ?? string.Empty,
                    SupplierName = invoice.SupplierName?.Trim() ?? string.Empty,
                    SupplierNip = supplierNip,
                    Source = isKsef ? "ksef" : "manual",
                    Status = "received",
                    GrossTotal = Math.Max(0, invoice.GrossTotal),
                    ImportedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                    ImportedBy = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
                    AddedItems = added,
                    UpdatedItems = updated,
                    Items = importedLines,
                    DocumentItems = importedLines
                };
                // Inserting at index 0 keeps the newest invoice first in the file.
                invoices.Insert(0, stored);
            }
            SaveJson(_purchaseInvoicesPath, invoices);
            // The reported line count is the number of lines actually taken in, after invalid and
            // repeated lines were removed.
            return new PurchaseInvoiceSaveResponse($"Zapisano fakturę. Dodano {added} nowych pozycji i zaktualizowano {updated}.", added, updated, importedLines.Count);
        }
    }

    /// <summary>
    /// Chroni przed dwukrotnym przyjęciem tej samej pozycji z tej samej faktury.
    /// Gdy obie pozycje mają identyfikator źródłowy, porównuje tylko go; w przeciwnym razie porównuje nazwę,
    /// jednostkę, ilość, cenę netto oraz kod (jeśli oba są podane).
    /// </summary>
    private static bool SameImportedInvoiceLine(PurchaseInvoiceLine existing, PurchaseInvoiceLine incoming)
    {
        // Identifiers are trimmed, and a blank identifier counts as missing. The ids are used only
        // when both lines have one.
        var existingSource = existing.SourceLineId?.Trim() ?? string.Empty;
        var incomingSource = incoming.SourceLineId?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(existingSource) && !string.IsNullOrWhiteSpace(incomingSource))
        {
            return string.Equals(existingSource, incomingSource, StringComparison.OrdinalIgnoreCase);
        }

        // Prices and quantities are compared as decimals, so 10.0 equals 10.00. A code blocks a
        // match only when both lines have a code and the codes differ. For example,
        // "Filtr"/"szt."/2/15.00 with code "A1" matches the same line with no code.
        return string.Equals(existing.Name?.Trim(), incoming.Name?.Trim(), StringComparison.OrdinalIgnoreCase)
               && string.Equals(existing.Unit?.Trim(), incoming.Unit?.Trim(), StringComparison.OrdinalIgnoreCase)
               && existing.Quantity == incoming.Quantity
               && existing.NetPrice == incoming.NetPrice
               && (string.IsNullOrWhiteSpace(existing.Code)
                   || string.IsNullOrWhiteSpace(incoming.Code)
                   || string.Equals(existing.Code?.Trim(), incoming.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates or updates a stock item from a form. An unknown or empty Id creates a new item with
    /// a new generated id, and the sent id is not used. Every field is overwritten, and the
    /// quantity is set directly rather than added to.
    /// </summary>
    public InventoryItem SaveInventoryItem(InventoryItemSaveRequest request, UserSummary currentUser)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Podaj nazwę pozycji magazynowej.");
        }

        lock (_syncRoot)
        {
            var items = LoadInventoryInternal();
            // After LoadInventoryInternal every item has a non-empty id, so a null request.Id
            // matches nothing and leads to a new item.
            var item = items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.Id, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new InventoryItem
                {
                    Id = Guid.NewGuid().ToString("N")
                };
                items.Add(item);
            }

            item.Name = request.Name.Trim();
            item.Code = request.Code?.Trim() ?? string.Empty;
            item.Category = request.Category?.Trim() ?? string.Empty;
            item.Unit = string.IsNullOrWhiteSpace(request.Unit) ? "szt." : request.Unit.Trim();
            item.Quantity = Math.Max(0, request.Quantity);
            item.MinQuantity = Math.Max(0, request.MinQuantity);
            item.NetPrice = Math.Max(0, request.NetPrice);
            item.VatRate = NormalizeVatRate(request.VatRate);
            // An explicit gross price wins. Otherwise it is derived from net, so net 100 at VAT 8
            // gives 108.00, and net 0 gives gross 0.
            item.GrossPrice = request.GrossPrice > 0
                ? Math.Max(0, request.GrossPrice)
                : item.NetPrice > 0 ? Math.Round(item.NetPrice * (1 + (item.VatRate / 100m)), 2) : 0;
            item.SalePrice = Math.Max(0, request.SalePrice);
            item.UpdatedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
            SaveInventoryInternal(items);
            // The movement is logged with quantity 0 after the stock file is saved, whether the
            // item was created or changed.
            AddInventoryMovement(item, currentUser, "Korekta stanu", 0, string.Empty, "Zapis pozycji magazynowej");
            return item;
        }
    }

    /// <summary>
    /// Removes the stock item with the given id, or fails when there is none. The movement keeps
    /// the removed item's id and name.
    /// </summary>
    public ApiMessageResponse DeleteInventoryItem(InventoryDeleteRequest request, UserSummary currentUser)
    {
        lock (_syncRoot)
        {
            var items = LoadInventoryInternal();
            var item = items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.ItemId, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Nie znaleziono pozycji magazynowej.");
            // Only the loaded list changes here; nothing reaches disk until the save below.
            items.Remove(item);
            SaveInventoryInternal(items);
            AddInventoryMovement(item, currentUser, "Usunięto", 0, string.Empty, "Usunięto pozycję magazynową");
            return new ApiMessageResponse("Pozycja magazynowa została usunięta.");
        }
    }

    /// <summary>
    /// Records a part used for a repair order. Parts taken from stock reduce the quantity, while
    /// parts bought separately are only logged.
    /// </summary>
    public ApiMessageResponse ConsumeInventory(InventoryConsumeRequest request, UserSummary currentUser)
    {
        // A zero or negative quantity is treated as 1.
        var quantity = request.Quantity <= 0 ? 1 : request.Quantity;
        lock (_syncRoot)
        {
            var items = LoadInventoryInternal();
            var item = items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.ItemId, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Nie znaleziono części w magazynie.");

            // A null Source means "stock". A blank Source trims to an empty string, which is not
            // "stock", so it is handled as a part bought separately.
            var source = request.Source?.Trim().ToLowerInvariant() ?? "stock";
            if (source == "stock")
            {
                // Stock cannot go below zero. For example, taking 3 when 2 are on hand fails, and
                // the file is left unchanged.
                if (item.Quantity < quantity)
                {
                    throw new ArgumentException("Brak wystarczającej ilości na stanie magazynowym.");
                }

                item.Quantity -= quantity;
                item.UpdatedAtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
                SaveInventoryInternal(items);
            }

            AddInventoryMovement(item, currentUser, source == "stock" ? "Pobrano do zlecenia" : "Kupiono osobno do zlecenia", quantity, request.NumerZlecenia, request.Note);

            // When an order number is given, the order's history gets an entry. The record cache
            // is cleared so the next read sees the change.
            if (!string.IsNullOrWhiteSpace(request.NumerZlecenia))
            {
                var metadata = LoadMetadata(request.NumerZlecenia);
                AddHistory(metadata, currentUser, source == "stock" ? "Pobrano część z magazynu" : "Dopisano część kupioną osobno", string.Empty, item.Name, $"{quantity} {item.Unit}. {request.Note}");
                SaveMetadata(metadata);
                InvalidateRecordCache();
            }

            return new ApiMessageResponse(source == "stock" ? "Część zdjęta ze stanu magazynowego." : "Część dopisana jako kupiona osobno.");
        }
    }

    /// <summary>
    /// Tworzy ręcznie wystawiony dokument sprzedaży (KP) lub wydania towaru (WZ) i od razu zdejmuje ilość ze stanu magazynu.
    /// </summary>
    public FinancialDocument CreateGoodsTransaction(GoodsTransactionRequest request, UserSummary currentUser)
    {
        // The document type is compared after upper-casing, so "kp" is accepted. Type,
        // counterparty and quantity are checked before the lock is taken.
        var type = (request.DocumentType ?? string.Empty).Trim().ToUpperInvariant();
        if (type is not ("KP" or "WZ")) throw new ArgumentException("Wybierz sprzedaż KP albo wydanie WZ.");
        if (string.IsNullOrWhiteSpace(request.Counterparty)) throw new ArgumentException(type == "KP" ? "Wpisz, od kogo przyjęto płatność." : "Wpisz odbiorcę wydania.");
        // Quantity must be in (0, 100000000]. The price, checked further down, may also be 0.
        if (request.Quantity <= 0 || request.Quantity > 100000000) throw new ArgumentException("Podaj prawidłową ilość towaru.");
        lock (_syncRoot)
        {
            var items = LoadInventoryInternal();
            var item = items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.ItemId, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Nie znaleziono towaru w magazynie.");
            // The stock check happens inside the lock, so two sales cannot both pass it and take
            // the same units.
            if (item.Quantity < request.Quantity) throw new ArgumentException($"Brak wystarczającej ilości. Dostępne: {item.Quantity:0.##} {item.Unit}.");
            var now = DateTimeOffset.Now;
            // When no price is sent, the item's sale price is used. A WZ may have amount 0, but a
            // KP needs a positive amount.
            var unitPrice = request.UnitPrice ?? item.SalePrice;
            if (unitPrice < 0 || unitPrice > 100000000) throw new ArgumentException("Podaj prawidłową cenę sprzedaży.");
            // The amount is rounded to cents, with halves rounded away from zero. For example, 3 ×
            // 0.335 = 1.005 becomes 1.01.
            var amount = Math.Round(request.Quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
            if (type == "KP" && amount <= 0) throw new ArgumentException("Towar nie ma ustawionej ceny sprzedaży. Uzupełnij cenę w magazynie przed sprzedażą.");

            // The existing documents are loaded first because BuildFinancialDocumentNumber
            // receives them together with the type and local date.
            var docs = LoadJson<List<FinancialDocument>>(_financialDocumentsPath) ?? [];
            var document = new FinancialDocument
            {
                Id = Guid.NewGuid().ToString("N"),
                DocumentType = type,
                Number = BuildFinancialDocumentNumber(docs, type, now.LocalDateTime),
                DateIso = now.ToString("O", CultureInfo.InvariantCulture),
                Counterparty = request.Counterparty.Trim(),
                Address = request.Address?.Trim() ?? string.Empty,
                Nip = request.Nip?.Trim() ?? string.Empty,
                Description = string.IsNullOrWhiteSpace(request.Description) ? type == "KP" ? "Sprzedaż towaru" : "Wydanie towaru" : request.Description.Trim(),
                Amount = amount,
                PaymentMethod = type == "KP" && !string.IsNullOrWhiteSpace(request.PaymentMethod) ? request.PaymentMethod.Trim() : "Gotówka",
                CreatedAtIso = now.ToString("O", CultureInfo.InvariantCulture),
                CreatedBy = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
                Items =
                [
                    new FinancialDocumentLine
                    {
                        InventoryItemId = item.Id,
                        Name = item.Name,
                        Unit = item.Unit,
                        Quantity = request.Quantity,
                        UnitPrice = unitPrice
                    }
                ]
            };

            item.Quantity -= request.Quantity;
            item.UpdatedAtIso = now.ToString("O", CultureInfo.InvariantCulture);
            // The movement is built here with the same timestamp as the document, and its note
            // carries the document number and counterparty.
            var movements = LoadJson<List<InventoryMovement>>(_inventoryMovementsPath) ?? [];
            movements.Insert(0, new InventoryMovement
            {
                Id = Guid.NewGuid().ToString("N"), ItemId = item.Id, ItemName = item.Name,
                AtIso = now.ToString("O", CultureInfo.InvariantCulture),
                User = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
                Type = type == "KP" ? "Sprzedaż — KP" : "Wydanie — WZ", Quantity = request.Quantity,
                Note = $"Dokument {document.Number} · {document.Counterparty}"
            });
            docs.Insert(0, document);

            // The three files are written in this order: stock, movements capped at the 1000
            // newest, and documents.
            SaveInventoryInternal(items);
            SaveJson(_inventoryMovementsPath, movements.Take(1000).ToList());
            SaveJson(_financialDocumentsPath, docs);
            return document;
        }
    }


    /// <summary>
    /// Reads stock and brings every row to a consistent shape: trimmed text, default unit,
    /// normalised VAT and a non-null timestamp. A missing id is generated on each read and is kept
    /// only once the list is saved.
    /// </summary>
    private List<InventoryItem> LoadInventoryInternal()
    {
        var items = LoadJson<List<InventoryItem>>(_inventoryPath) ?? [];
        foreach (var item in items)
        {
            item.Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
            item.Name = item.Name?.Trim() ?? string.Empty;
            item.Code = item.Code?.Trim() ?? string.Empty;
            item.Category = item.Category?.Trim() ?? string.Empty;
            item.Unit = string.IsNullOrWhiteSpace(item.Unit) ? "szt." : item.Unit.Trim();
            item.VatRate = NormalizeVatRate(item.VatRate);
            item.UpdatedAtIso ??= string.Empty;
        }

        // Rows with a blank name are left out, so the next save of this list also removes them
        // from the file.
        return items.Where(item => !string.IsNullOrWhiteSpace(item.Name)).ToList();
    }

    private void SaveInventoryInternal(List<InventoryItem> items)
    {
        SaveJson(_inventoryPath, items);
    }

    /// <summary>
    /// Utrzymuje spójność stawek VAT w starych i nowych plikach magazynu.
    /// Dopuszczalne są stawki 0, 5, 8 i 23; każda inna wartość oraz brak stawki dają 23.
    /// </summary>
    private static decimal NormalizeVatRate(decimal? vatRate) => (vatRate ?? 23m) switch
    {
        0 => 0,
        5 => 5,
        8 => 8,
        23 => 23,
        _ => 23
    };

    /// <summary>
    /// Puts one movement at the head of the log so the newest is first, then saves only the first
    /// 1000 entries. The oldest entries beyond that are dropped. Callers already hold the lock.
    /// </summary>
    private void AddInventoryMovement(InventoryItem item, UserSummary currentUser, string type, decimal quantity, string numerZlecenia, string note)
    {
        var movements = LoadJson<List<InventoryMovement>>(_inventoryMovementsPath) ?? [];
        movements.Insert(0, new InventoryMovement
        {
            Id = Guid.NewGuid().ToString("N"),
            ItemId = item.Id,
            ItemName = item.Name,
            AtIso = DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
            User = string.IsNullOrWhiteSpace(currentUser.DisplayName) ? currentUser.Login : currentUser.DisplayName,
            Type = type,
            Quantity = quantity,
            NumerZlecenia = numerZlecenia ?? string.Empty,
            Note = note ?? string.Empty
        });

        SaveJson(_inventoryMovementsPath, movements.Take(1000).ToList());
    }


    /// <summary>
    /// Returns the caller's own calendar sorted by date. EnsureLegacyCalendarAssignedToAdmin runs
    /// with the user's path before the file is read.
    /// </summary>
    public List<CalendarItem> GetCalendarItems(UserSummary currentUser)
    {
        lock (_syncRoot)
        {
            var path = GetUserCalendarPath(currentUser);
            EnsureLegacyCalendarAssignedToAdmin(currentUser, path);
            // Dates that cannot be parsed sort as DateTime.MaxValue, so such entries come last in
            // their stored order.
            return (LoadJson<List<CalendarItem>>(path) ?? [])
                .OrderBy(item => ParseIsoDate(item.DateIso) ?? DateTime.MaxValue)
                .ToList();
        }
    }

    /// <summary>
    /// Adds an item to the user's own calendar (under a new id when none is given) or changes the
    /// item with the given id; an id that is not in this user's file is refused.
    /// </summary>
    public CalendarItem SaveCalendarItem(CalendarItemSaveRequest request, UserSummary currentUser)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("Podaj tytuł wpisu kalendarza.");
        }

        // The date is kept as sent, but it must read the way GetCalendarItems and the dashboard
        // read it.
        if (ParseIsoDate(request.DateIso) is null)
        {
            throw new ArgumentException("Podaj prawidłową datę wpisu kalendarza.");
        }

        lock (_syncRoot)
        {
            var path = GetUserCalendarPath(currentUser);
            EnsureLegacyCalendarAssignedToAdmin(currentUser, path);
            var items = LoadJson<List<CalendarItem>>(path) ?? [];
            CalendarItem? item;
            // A blank id creates a new entry. An id that is sent must exist in this user's file.
            if (string.IsNullOrWhiteSpace(request.Id))
            {
                item = new CalendarItem { Id = Guid.NewGuid().ToString("N") };
                items.Add(item);
            }
            else
            {
                item = items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.Id.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Nie znaleziono wpisu kalendarza.");
            }

            item.NumerZlecenia = request.NumerZlecenia?.Trim() ?? string.Empty;
            item.Type = request.Type?.Trim() ?? string.Empty;
            item.Title = request.Title.Trim();
            // The trimmed text is stored, not the parsed date, so the file keeps the format the
            // client sent.
            item.DateIso = request.DateIso.Trim();
            item.Note = request.Note?.Trim() ?? string.Empty;
            item.Done = request.Done;
            SaveJson(path, items);
            return item;
        }
    }

    /// <summary>
    /// Deletes an item from the user's own calendar file only, so another user's item is never
    /// reached: its id is simply not found here.
    /// </summary>
    public ApiMessageResponse DeleteCalendarItem(CalendarDeleteRequest request, UserSummary currentUser)
    {
        lock (_syncRoot)
        {
            var path = GetUserCalendarPath(currentUser);
            EnsureLegacyCalendarAssignedToAdmin(currentUser, path);
            var items = LoadJson<List<CalendarItem>>(path) ?? [];
            // A blank id and an id that is not found give the same error. RemoveAll removes every
            // entry with that id if there are several.
            if (string.IsNullOrWhiteSpace(request.Id)
                || items.RemoveAll(item => string.Equals(item.Id, request.Id.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
            {
                throw new ArgumentException("Nie znaleziono wpisu kalendarza.");
            }

            SaveJson(path, items);
            return new ApiMessageResponse("Wpis kalendarza został usunięty.");
        }
    }

    /// <summary>
    /// Writes a zip backup of the database folder. Admins get every file, and other users get
    /// everything except other users' calendars and notes.
    /// </summary>
    private void CreateBackupArchive(string archivePath, UserSummary currentUser)
    {
        if (currentUser.IsAdmin)
        {
            // includeBaseDirectory false puts entry paths relative to _databaseRoot, the same
            // layout as the filtered branch below.
            ZipFile.CreateFromDirectory(_databaseRoot, archivePath, CompressionLevel.Fastest, includeBaseDirectory: false);
            return;
        }

        var personalCalendarPath = Path.GetFullPath(GetUserCalendarPath(currentUser));
        var personalNotesPath = Path.GetFullPath(GetUserPrivateNotesPath(currentUser));
        using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
        foreach (var filePath in Directory.EnumerateFiles(_databaseRoot, "*", SearchOption.AllDirectories))
        {
            // Paths are made full so they can be compared with the caller's own full calendar and
            // notes paths.
            var fullPath = Path.GetFullPath(filePath);
            var relative = Path.GetRelativePath(_databaseRoot, fullPath);
            var relativeDirectory = Path.GetDirectoryName(relative) ?? string.Empty;
            var fileName = Path.GetFileName(relative);

            // Prywatne pliki innych użytkowników są pomijane; własny kalendarz i notatki trafiają do kopii.
            if (!string.Equals(relativeDirectory, "_system", StringComparison.OrdinalIgnoreCase)
                || !IsUserScopedStorageFile(fileName)
                || string.Equals(fullPath, personalCalendarPath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath, personalNotesPath, StringComparison.OrdinalIgnoreCase))
            {
                // Zip entry names use '/' as the separator whatever the platform separator is.
                archive.CreateEntryFromFile(fullPath, relative.Replace(Path.DirectorySeparatorChar, '/'), CompressionLevel.Fastest);
            }
        }
    }

    /// <summary>
    /// Kopiuje prywatne pliki użytkowników (kalendarze i notatki) do wskazanego katalogu.
    /// </summary>
    private void PreserveUserScopedFiles(string destinationDirectory)
    {
        // Copies per-user calendar and notes files from the top level of _system into the
        // destination, overwriting files with the same name. The destination is created only when
        // at least one such file exists.
        if (!Directory.Exists(_systemDirectory))
        {
            return;
        }

        foreach (var filePath in Directory.EnumerateFiles(_systemDirectory, "*.json", SearchOption.TopDirectoryOnly))
        {
            if (IsUserScopedStorageFile(Path.GetFileName(filePath)))
            {
                Directory.CreateDirectory(destinationDirectory);
                File.Copy(filePath, Path.Combine(destinationDirectory, Path.GetFileName(filePath)), overwrite: true);
            }
        }
    }

    /// <summary>
    /// Przywraca zachowane prywatne pliki użytkowników do katalogu systemowego bazy.
    /// </summary>
    private void RestorePreservedUserScopedFiles(string preservedDirectory)
    {
        // Puts preserved per-user files back into _system, overwriting files with the same name.
        // Files of other kinds in the folder are ignored.
        if (!Directory.Exists(preservedDirectory))
        {
            return;
        }

        Directory.CreateDirectory(_systemDirectory);
        foreach (var filePath in Directory.EnumerateFiles(preservedDirectory, "*.json", SearchOption.TopDirectoryOnly))
        {
            if (IsUserScopedStorageFile(Path.GetFileName(filePath)))
            {
                var destinationPath = Path.Combine(_systemDirectory, Path.GetFileName(filePath));
                File.Copy(filePath, destinationPath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Usuwa z rozpakowanej kopii prywatne pliki innych użytkowników,
    /// zostawiając tylko kalendarz i notatki bieżącego użytkownika.
    /// </summary>
    private void FilterImportedUserScopedFiles(string extractedDirectory, UserSummary currentUser)
    {
        // Within an unpacked backup, removes every per-user file from _system except the caller's
        // calendar and notes. Files are compared by name only, without case.
        var extractedSystem = Path.Combine(extractedDirectory, "_system");
        if (!Directory.Exists(extractedSystem))
        {
            return;
        }

        var permittedUserFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFileName(GetUserCalendarPath(currentUser)),
            Path.GetFileName(GetUserPrivateNotesPath(currentUser))
        };

        foreach (var filePath in Directory.EnumerateFiles(extractedSystem, "*.json", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(filePath);
            if (IsUserScopedStorageFile(fileName) && !permittedUserFiles.Contains(fileName))
            {
                File.Delete(filePath);
            }
        }
    }

    /// <summary>
    /// Matches calendar.json, calendar-legacy-assigned.json and any calendar-*.json. The first two
    /// are therefore per-user files too, and a non-admin's backup or import leaves them out unless
    /// one of them is the caller's own file.
    /// </summary>
    private static bool IsCalendarStorageFile(string fileName)
    {
        return string.Equals(fileName, "calendar.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "calendar-legacy-assigned.json", StringComparison.OrdinalIgnoreCase)
            || (fileName.StartsWith("calendar-", StringComparison.OrdinalIgnoreCase)
                && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPrivateNoteStorageFile(string fileName)
    {
        // Matches private-notes-*.json, compared without case.
        return fileName.StartsWith("private-notes-", StringComparison.OrdinalIgnoreCase)
               && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUserScopedStorageFile(string fileName)
    {
        // A file is per-user when it is a calendar file or a private-notes file. The backup,
        // preserve, restore and import filters all use this rule.
        return IsCalendarStorageFile(fileName) || IsPrivateNoteStorageFile(fileName);
    }
}
