/*
 * Installs the program from the payload folder beside the running installer into the folder the
 * options name, then writes the first-start defaults, the shortcuts and, when asked, the WebView2
 * runtime. Install runs these steps in that fixed order and reports each one through the progress
 * callback, as a message and a percent that only rises, from 5 to 100. The checks on the terms,
 * the folder and the payload all run before anything is written. Any later failure throws out of
 * Install and leaves the steps already done in place. The defaults JSON and the shortcut text are
 * built by hand, with JsonString escaping every string value.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace PelvaVio;

/// <summary>
/// The install itself, shared by the wizard and the silent mode: program files from the
/// payload/ folder beside the installer, the first-start defaults, shortcuts and WebView2.
/// </summary>
internal static class InstallerEngine
{
    /// <summary>
    /// Name of the JSON file that Install writes into the root of the install folder, with the
    /// content built by BuildDefaultsJson.
    /// </summary>
    public const string DefaultsFileName = "install-defaults.json";

    /// <summary>Environment variable that can name another address to download the WebView2 bootstrapper from.</summary>
    public const string BootstrapperUrlVariable = "SYDELIN_WEBVIEW2_URL";

    private const string BootstrapperFileName = "MicrosoftEdgeWebview2Setup.exe";
    private const string DefaultBootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Relative registry path; IsWebView2RuntimeInstalled prefixes it with SOFTWARE\ and with
    /// SOFTWARE\WOW6432Node\ under both hives.
    /// </summary>
    private const string WebView2ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>
    /// The folder of the running installer, not the working directory; both the payload and a
    /// shipped bootstrapper are looked up here.
    /// </summary>
    private static string InstallerDirectory => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The progress callback gets a message and a percent. The option checks below throw before any
    /// file is touched, while IO, download or bootstrapper errors later on propagate unchanged.
    /// </summary>
    public static void Install(InstallerOptions options, Action<string, int> progress)
    {
        if (!options.AcceptTerms)
        {
            throw new InvalidOperationException("Instalacja wymaga akceptacji Regulaminu Sydelin.");
        }
        if (string.IsNullOrWhiteSpace(options.InstallDirectory))
        {
            throw new InvalidOperationException("Podaj folder instalacji.");
        }
        string payload = Path.Combine(InstallerDirectory, "payload");
        // Only this one file proves the payload is there; any other missing file is simply not
        // copied.
        if (!File.Exists(Path.Combine(payload, "Sydelin.dll")))
        {
            throw new FileNotFoundException("Brak plików programu (folder payload obok instalatora).");
        }
        // A relative folder is resolved against the current directory, so the shortcuts below
        // always get an absolute path.
        string target = Path.GetFullPath(options.InstallDirectory);

        // Files are overwritten in place, so an update keeps whatever else the folder holds; the
        // user's data lives in the profile, outside this folder, and is never touched.
        string[] files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            // The payload prefix is cut off the full path. For example, payload C:\inst\payload
            // and file C:\inst\payload\runtimes\x.dll give \runtimes\x.dll, and the trim turns
            // that into runtimes\x.dll.
            string relative = files[i].Substring(payload.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The multiplication comes before the integer division, so the percent rises per file.
            // With 10 files, i=3 gives 5+195/10=24, and the last file gives 63, so the copy always
            // stays below 70.
            progress("Kopiowanie plików programu: " + relative, 5 + 65 * i / files.Length);
            string destination = Path.Combine(target, relative);
            // Recreates the payload's subfolders under the target before copying into them.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // With overwrite on, a rerun replaces same-named files. A file that is read-only or in
            // use makes the copy throw, and the files copied before it stay.
            File.Copy(files[i], destination, true);
        }

        progress("Zapisywanie ustawień pierwszego uruchomienia...", 72);
        // The file is written without a byte order mark and replaced on every run.
        File.WriteAllText(Path.Combine(target, DefaultsFileName), BuildDefaultsJson(options), new UTF8Encoding(false));

        string executable = Path.Combine(target, "Sydelin.exe");
        if (options.CreateDesktopShortcut)
        {
            progress("Tworzenie skrótu na pulpicie...", 78);
            CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), executable);
        }
        if (options.CreateStartMenuShortcut)
        {
            progress("Tworzenie skrótu w menu Start...", 82);
            CreateShortcut(StartMenuDirectory(), executable);
        }

        // The registry is checked first, so an existing runtime is never reinstalled; without the
        // option, nothing more is done.
        if (options.InstallWebView2 && !IsWebView2RuntimeInstalled())
        {
            InstallWebView2(progress);
        }
        progress("Instalacja zakończona.", 100);
    }

    public static bool IsWebView2RuntimeInstalled()
    {
        // Checks both machine-wide and per-user installs, each under both registry views, and the
        // first readable version wins.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string path in new[] { @"SOFTWARE\WOW6432Node\" + WebView2ClientKey, @"SOFTWARE\" + WebView2ClientKey })
            {
                try
                {
                    using RegistryKey? key = root.OpenSubKey(path);
                    string? version = key?.GetValue("pv") as string;
                    if (!string.IsNullOrWhiteSpace(version) && version != "0.0.0.0")
                    {
                        return true;
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // A key that cannot be read counts as no runtime there.
                }
            }
        }
        return false;
    }

    private static void InstallWebView2(Action<string, int> progress)
    {
        // A bootstrapper shipped beside the installer is used as it is; otherwise it is
        // downloaded, from Microsoft unless the variable points elsewhere (also file:///).
        string bootstrapper = Path.Combine(InstallerDirectory, BootstrapperFileName);
        if (!File.Exists(bootstrapper))
        {
            // An unset or blank variable falls back to the default address.
            string url = Environment.GetEnvironmentVariable(BootstrapperUrlVariable);
            if (string.IsNullOrWhiteSpace(url))
            {
                url = DefaultBootstrapperUrl;
            }
            progress("Pobieranie Microsoft WebView2...", 86);
            // A fresh folder named with a new GUID per run keeps parallel or earlier downloads
            // apart; the file is left there afterwards.
            bootstrapper = Path.Combine(Path.GetTempPath(), "Sydelin-" + Guid.NewGuid().ToString("N"), BootstrapperFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(bootstrapper)!);
            // Adds TLS 1.2 to the protocols already enabled for WebClient without removing any.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using WebClient client = new();
            // Surrounding whitespace in the variable is trimmed; a failed download throws out of
            // Install before progress reaches 90.
            client.DownloadFile(url.Trim(), bootstrapper);
        }

        progress("Instalowanie Microsoft WebView2...", 90);
        using Process process = Process.Start(new ProcessStartInfo(bootstrapper, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })!;
        // Blocks until the bootstrapper ends, with progress held at 90 meanwhile.
        process.WaitForExit();
        // A non-zero exit code throws, so Install never reports 100 in that case.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("Nie udało się zainstalować Microsoft WebView2 (kod " + process.ExitCode + ").");
        }
    }

    private static string StartMenuDirectory()
    {
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        // Mono has no Start menu folder; the Windows layout under the roaming profile stands in.
        return string.IsNullOrEmpty(programs)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs")
            : programs;
    }

    private static void CreateShortcut(string directory, string executable)
    {
        // An Internet shortcut to the file needs no COM and opens the program like a .lnk does.
        Directory.CreateDirectory(directory);
        string text = "[InternetShortcut]\r\nURL=" + new Uri(executable).AbsoluteUri + "\r\nIconFile=" + executable + "\r\nIconIndex=0\r\n";
        // The fixed name means a reinstall overwrites the same shortcut instead of adding another.
        File.WriteAllText(Path.Combine(directory, "Sydelin.url"), text);
    }

    /// <summary>
    /// Every string goes through JsonString, while BackupWarningDays is appended with its own
    /// ToString and without quotes.
    /// </summary>
    private static string BuildDefaultsJson(InstallerOptions options)
    {
        return "{\r\n" +
            "  \"companyName\": " + JsonString(options.CompanyName) + ",\r\n" +
            "  \"address\": " + JsonString(options.Address) + ",\r\n" +
            "  \"phone\": " + JsonString(options.Phone) + ",\r\n" +
            "  \"nip\": " + JsonString(options.Nip) + ",\r\n" +
            "  \"regon\": " + JsonString(options.Regon) + ",\r\n" +
            "  \"backupDriveLabel\": " + JsonString(options.BackupDriveLabel) + ",\r\n" +
            "  \"autoBackupSchedule\": " + JsonString(options.BackupSchedule) + ",\r\n" +
            "  \"backupWarningDays\": " + options.BackupWarningDays + ",\r\n" +
            "  \"acceptedTermsAtUtc\": " + JsonString(options.AcceptedTermsAtUtc) + "\r\n" +
            "}\r\n";
    }

    private static string JsonString(string? value)
    {
        StringBuilder builder = new("\"");
        foreach (char c in value ?? string.Empty)
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        builder.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        builder.Append(c);
                    }
                    break;
            }
        }
        return builder.Append('"').ToString();
    }
}
