/*
 * Holds the installer's settings. The constructor fills in defaults, and Parse starts from those
 * defaults and overrides them from command-line arguments. Each argument is checked in a fixed
 * order against exact flags or key=value prefixes, ignoring case. Arguments that match nothing are
 * skipped silently. Arguments are applied in sequence, so a later one overrides an earlier one.
 */
namespace PelvaVio;

internal sealed class InstallerOptions
{
    public string InstallDirectory;

    public string BackupDriveLabel;

    public string BackupSchedule;

    public int BackupWarningDays;

    public string CompanyName;

    public string Address;

    public string Phone;

    public string Nip;

    public string Regon;

    public bool CreateDesktopShortcut;

    public bool CreateStartMenuShortcut;

    public bool RunAfterInstall;

    public bool InstallWebView2;

    public bool AcceptTerms;

    public string AcceptedTermsAtUtc;

    /// <summary>
    /// Defaults to false. Only the /silent or -silent flag sets it.
    /// </summary>
    public bool Silent;

    public InstallerOptions()
    {
        // The default install path sits under the current user's local application data folder, in
        // Programs.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var baseDir = Path.Combine(localAppData, "Programs");

        var legacyDir = Path.Combine(baseDir, "Formularze Serwisowe");
        // The "Formularze Serwisowe" folder is used only if it already exists. Otherwise the
        // default is the "Sydelin" folder under Programs.
        InstallDirectory = Directory.Exists(legacyDir) ? legacyDir : Path.Combine(baseDir, "Sydelin");
        BackupDriveLabel = "SYDELIN_BACKUP";
        BackupSchedule = "daily-close";
        BackupWarningDays = 3;
        CompanyName = "";
        Address = "";
        Phone = "";
        Nip = "";
        Regon = "";
        CreateDesktopShortcut = true;
        CreateStartMenuShortcut = true;
        RunAfterInstall = true;
        InstallWebView2 = true;
    }

    /// <summary>
    /// A null entry becomes an empty string, which matches no branch and is ignored. Because
    /// entries apply in order, "/dir=A /dir=B" leaves B.
    /// </summary>
    public static InstallerOptions Parse(string[] args)
    {
        var options = new InstallerOptions();

        foreach (var raw in args)
        {
            var arg = raw ?? string.Empty;

            if (EqualsArg(arg, "/silent") || EqualsArg(arg, "-silent"))
            {
                options.Silent = true;
            }
            else if (EqualsArg(arg, "/no-shortcuts"))
            {
                options.CreateDesktopShortcut = false;
                options.CreateStartMenuShortcut = false;
            }
            else if (EqualsArg(arg, "/no-desktop"))
            {
                options.CreateDesktopShortcut = false;
            }
            else if (EqualsArg(arg, "/no-startmenu"))
            {
                options.CreateStartMenuShortcut = false;
            }
            else if (EqualsArg(arg, "/no-run"))
            {
                options.RunAfterInstall = false;
            }
            else if (EqualsArg(arg, "/no-webview2"))
            {
                options.InstallWebView2 = false;
            }
            else if (EqualsArg(arg, "/accept-terms"))
            {
                options.AcceptTerms = true;
                // Records the parse time in round-trip "O" format. If the flag is absent, this
                // stays null.
                options.AcceptedTermsAtUtc = DateTimeOffset.UtcNow.ToString("O");
            }
            else if (StartsWithArg(arg, "/dir="))
            {
                // 5 is the length of "/dir=". Only quote characters are trimmed, so
                // "/dir=\"C:\\X\"" gives C:\X, but surrounding spaces are kept.
                options.InstallDirectory = arg[5..].Trim('"');
            }
            else if (StartsWithArg(arg, "/backup-label="))
            {
                // 14 is the length of "/backup-label=". An empty value gives an empty label rather
                // than keeping the default.
                options.BackupDriveLabel = arg[14..].Trim();
            }
            else if (StartsWithArg(arg, "/schedule="))
            {
                // 10 is the length of "/schedule=". The value is stored without checking it
                // against known schedules.
                options.BackupSchedule = arg[10..].Trim();
            }
            else if (StartsWithArg(arg, "/warning-days=") &&
                     int.TryParse(arg[14..], out var warningDays) &&
                     warningDays > 0)
            {
                // Non-numeric or non-positive values, such as "/warning-days=0", fail the
                // condition and are ignored, leaving the default of 3.
                options.BackupWarningDays = warningDays;
            }
        }

        return options;
    }

    private static bool EqualsArg(string value, string expected)
    {
        // The ordinal, case-insensitive comparison means "/SILENT" also matches.
        return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool StartsWithArg(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
