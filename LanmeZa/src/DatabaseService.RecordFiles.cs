/*
 * Reads the XML order files in the intake and handover folders into IntakeRecord and
 * HandoverRecord objects, one per file. Both readers are lazy iterators, so each folder is listed
 * only when enumeration starts. Each top-level *.xml file is loaded, checked for the expected root
 * element, and mapped field by field through GetValue and the Parse helpers. A file is skipped if
 * it fails to load or map, if its root differs, or if its order number is blank. SortDate holds
 * the parsed record date, or the file's last write time when that date does not parse.
 */
using System.IO;
using System.Xml.Linq;

namespace LanmeZa;

internal sealed partial class DatabaseService
{
    public IEnumerable<IntakeRecord> GetIntakeRecords()
    {
        // Subfolders are not searched, and the file list is taken once, when enumeration first
        // reaches this loop.
        foreach (var filePath in Directory.GetFiles(_intakeDirectory, "*.xml", SearchOption.TopDirectoryOnly))
        {
            // Declared outside the try so that the record built inside it can be yielded after it.
            IntakeRecord? record = null;

            try
            {
                var document = XDocument.Load(filePath);

                // Only the root's local name is compared, ignoring case and any XML namespace, so
                // a root named Zlecenie passes while any other root skips the file.
                if (!string.Equals(document.Root?.Name.LocalName, "zlecenie", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var dataPrzyjecia = GetValue(document.Root, "data_przyjecia");

                // Every field is looked up by element name on the root through GetValue. Intake
                // files keep the device type under "typ", while handover files use "typ_sprzetu".
                record = new IntakeRecord
                {
                    FilePath = filePath,
                    NumerZlecenia = GetValue(document.Root, "numer_zlecenia"),
                    Klient = GetValue(document.Root, "klient"),
                    TypKlienta = GetValue(document.Root, "typ_klienta"),
                    NipKlienta = GetValue(document.Root, "nip_klienta"),
                    Telefon = GetValue(document.Root, "telefon"),
                    Email = GetValue(document.Root, "email"),
                    TypSprzetu = GetValue(document.Root, "typ"),
                    Producent = GetValue(document.Root, "producent"),
                    Model = GetValue(document.Root, "model"),
                    NumerSeryjny = GetValue(document.Root, "numer_seryjny"),
                    Gwarancja = GetValue(document.Root, "gwarancja"),
                    StanWizualny = GetValue(document.Root, "stan_wizualny"),
                    Opakowanie = GetValue(document.Root, "opakowanie"),
                    Akcesoria = GetValue(document.Root, "akcesoria"),
                    ReturnChecklist = GetValue(document.Root, "lista_rzeczy_do_oddania"),
                    PasswordsAndLocks = GetValue(document.Root, "hasla_i_blokady"),
                    DisposalConsent = ParseBool(GetValue(document.Root, "zgoda_na_utylizacje")),
                    Usterka = GetValue(document.Root, "usterka"),
                    EstimatedRepairPrice = ParseDecimal(GetValue(document.Root, "orientacyjna_kwota_naprawy")),
                    DataPrzyjecia = dataPrzyjecia,
                    SortDate = ParseDate(dataPrzyjecia) ?? File.GetLastWriteTime(filePath)
                };
            }
            catch
            {
                // Yield cannot sit inside a try with a catch, so the record is built in the try
                // above and yielded after it.
                continue;
            }

            // An order number is required, so a record without one is dropped even when the rest
            // of the file parsed.
            if (record is not null && !string.IsNullOrWhiteSpace(record.NumerZlecenia))
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// The twin of GetIntakeRecords for handover files, whose root is "protokol_oddania".
    /// </summary>
    private IEnumerable<HandoverRecord> ReadHandoverRecords()
    {
        // The same rules as the intake reader apply: only top-level files are read, and a wrong
        // root or any exception skips the file.
        foreach (var filePath in Directory.GetFiles(_handoverDirectory, "*.xml", SearchOption.TopDirectoryOnly))
        {
            HandoverRecord? record = null;

            try
            {
                var document = XDocument.Load(filePath);
                if (!string.Equals(document.Root?.Name.LocalName, "protokol_oddania", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Kept in a local so the raw text is stored as DataZakonczenia and is also parsed
                // for SortDate, with the file's write time as the fallback.
                var dataZakonczenia = GetValue(document.Root, "data_zakonczenia");
                record = new HandoverRecord
                {
                    FilePath = filePath,
                    NumerZlecenia = GetValue(document.Root, "numer_zlecenia"),
                    Klient = GetValue(document.Root, "klient"),
                    TypKlienta = GetValue(document.Root, "typ_klienta"),
                    NipKlienta = GetValue(document.Root, "nip_klienta"),
                    Telefon = GetValue(document.Root, "telefon"),
                    Email = GetValue(document.Root, "email"),
                    TypSprzetu = GetValue(document.Root, "typ_sprzetu"),
                    Gwarancja = GetValue(document.Root, "gwarancja"),
                    ZakresPrac = GetValue(document.Root, "zakres_prac"),
                    PickupWithoutRepair = ParseBool(GetValue(document.Root, "odbior_bez_naprawy")),
                    RepairRefusalReason = GetValue(document.Root, "powod_odmowy_naprawy"),
                    Wystawil = GetValue(document.Root, "wystawil"),
                    DataZakonczenia = dataZakonczenia,
                    SortDate = ParseDate(dataZakonczenia) ?? File.GetLastWriteTime(filePath)
                };
            }
            catch
            {
                continue;
            }

            // A blank order number drops the record here too.
            if (record is not null && !string.IsNullOrWhiteSpace(record.NumerZlecenia))
            {
                yield return record;
            }
        }
    }
}
