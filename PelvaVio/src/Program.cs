using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelvaVio;

internal static class Program
{
    /// <summary>
    /// /silent installs without a window and returns 0 on success, 1 on a failed install and 2
    /// when the terms were not accepted with /accept-terms; otherwise the wizard starts.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        InstallerOptions options = InstallerOptions.Parse(args);
        if (options.Silent)
        {
            return InstallSilently(options);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm(options));
        return 0;
    }

    private static int InstallSilently(InstallerOptions options)
    {
        // A Windows GUI program has no console of its own; the one it was started from is used.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            AttachConsole(-1);
        }
        if (!options.AcceptTerms)
        {
            Console.Error.WriteLine("Instalacja cicha wymaga akceptacji Regulaminu Sydelin (przełącznik /accept-terms). Niczego nie zainstalowano.");
            return 2;
        }
        bool installed = false;
        try
        {
            InstallerEngine.Install(options, (message, percent) => Console.WriteLine("[" + percent.ToString().PadLeft(3) + "%] " + message));
            installed = true;
            string executable = Path.Combine(options.InstallDirectory, "Sydelin.exe");
            if (options.RunAfterInstall && File.Exists(executable))
            {
                Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = options.InstallDirectory, UseShellExecute = true });
            }
            return 0;
        }
        catch (Exception ex)
        {
            // A failed start of the installed program does not make the install itself fail.
            Console.Error.WriteLine((installed ? "Nie udało się uruchomić programu: " : "Nie udało się zainstalować: ") + ex.Message);
            return installed ? 0 : 1;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
