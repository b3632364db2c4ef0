/*
 * Holds the terms of use and the data-protection notice as one fixed Polish text with CRLF line
 * breaks. Some of its points describe what InstallerEngine does: updates go into the same folder
 * and overwrite files in place, WebView2 may be downloaded, and the company data and the
 * acceptance time are written into the program folder. Install refuses to run unless the terms
 * were accepted.
 */
namespace PelvaVio;

/// <summary>The terms of use and the data-protection notice shown on the wizard's terms page.</summary>
internal static class InstallerLegalNotice
{
    /// <summary>
    /// The CRLF pairs give line breaks in a Windows text box. The acceptance time stored under
    /// point 6 is written from the options' AcceptedTermsAtUtc as it is handed in, since
    /// InstallerEngine never sets it itself.
    /// </summary>
    public const string Text =
        "REGULAMIN SYDELIN\r\n\r\n" +
        "1. Sydelin to program do prowadzenia ewidencji zleceń serwisowych, protokołów przyjęcia i wydania sprzętu, dokumentów oraz kopii zapasowych. Regulamin określa zasady korzystania z programu przez Użytkownika, czyli osobę lub firmę, która go instaluje.\r\n" +
        "2. Po instalacji program działa przez 30 dni w okresie próbnym. Dalsze korzystanie wymaga licencji na warunkach podanych przy jej zakupie.\r\n" +
        "3. Program jest udostępniany w stanie, w jakim jest. Użytkownik sam sprawdza, czy program odpowiada jego potrzebom, i sam odpowiada za treść wprowadzanych danych oraz dokumentów, w tym za ich zgodność z przepisami podatkowymi.\r\n" +
        "4. Użytkownik regularnie wykonuje kopie zapasowe danych. Autor programu nie odpowiada za utratę danych wynikającą z awarii sprzętu, braku kopii zapasowej lub działania osób trzecich, chyba że szkoda powstała z jego winy umyślnej.\r\n" +
        "5. Zabronione jest usuwanie zabezpieczeń licencyjnych, dekompilowanie programu w celu obejścia licencji oraz udostępnianie kopii programu osobom trzecim poza przypadkami dozwolonymi przez prawo.\r\n" +
        "6. Aktualizacje instaluje się w tym samym folderze. Aktualizacja nie usuwa danych Użytkownika.\r\n" +
        "7. Reklamacje dotyczące działania programu Użytkownik zgłasza kanałem wskazanym przy zakupie licencji. Odpowiedź jest udzielana w ciągu 14 dni.\r\n" +
        "8. W sprawach nieuregulowanych stosuje się przepisy prawa polskiego, w szczególności Kodeksu cywilnego i ustawy o prawie autorskim i prawach pokrewnych.\r\n\r\n" +
        "INFORMACJA O OCHRONIE DANYCH (RODO)\r\n\r\n" +
        "1. Program zapisuje dane wyłącznie na komputerze Użytkownika, w jego profilu Windows, oraz na wskazanym przez niego nośniku kopii zapasowych. Instalator ani program nie wysyłają tych danych autorowi programu.\r\n" +
        "2. Administratorem danych osobowych klientów wprowadzanych do programu (imię i nazwisko, telefon, adres e-mail, dane sprzętu) jest Użytkownik. To on odpowiada za podstawę prawną ich przetwarzania, poinformowanie klientów, okres przechowywania oraz realizację praw osób, których dane dotyczą (dostęp, sprostowanie, usunięcie, ograniczenie przetwarzania, przeniesienie danych, sprzeciw), zgodnie z rozporządzeniem (UE) 2016/679 (RODO).\r\n" +
        "3. Użytkownik zabezpiecza dostęp do komputera i kopii zapasowych, w szczególności hasłami użytkowników programu i przechowywaniem nośnika kopii w bezpiecznym miejscu.\r\n" +
        "4. Połączenia z Internetem program nawiązuje tylko w funkcjach, które ich wymagają i które Użytkownik sam uruchamia, np. wysyłka faktur do Krajowego Systemu e-Faktur albo pobranie składnika Microsoft WebView2 przez instalator.\r\n" +
        "5. Dane firmy podane w instalatorze (nazwa, adres, telefon, NIP, REGON) zostają zapisane w folderze programu i służą tylko do wstępnego wypełnienia ustawień przy pierwszym uruchomieniu.\r\n" +
        "6. Data i godzina akceptacji niniejszego Regulaminu są zapisywane w folderze programu jako potwierdzenie akceptacji.";
}
