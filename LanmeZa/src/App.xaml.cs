/*
 * Entry point that either runs a one-shot data setup and exits, or starts the WPF application with
 * its main window. The setup path is taken when any argument matches "--init-data"
 * (case-insensitive), and then no window is ever created.
 */
using System.IO;

namespace LanmeZa;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        if (TryInitializeDataOnly())
        {
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run(new MainWindow());
    }

    private static bool TryInitializeDataOnly()
    {
        var args = Environment.GetCommandLineArgs();
        // Starts at 1 because args[0] is the program path.
        for (var index = 1; index < args.Length; index++)
        {
            if (!string.Equals(args[index], "--init-data", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Root comes from the next argument, else the environment variable, else a
            // LocalApplicationData subfolder.
            var dataRoot = index + 1 < args.Length
                ? args[index + 1]
                : Environment.GetEnvironmentVariable("DORTATIA_APPDATA_ROOT");
            if (string.IsNullOrWhiteSpace(dataRoot))
            {
                dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FormularzeSerwisowePHUDortaTia");
            }

            Directory.CreateDirectory(dataRoot);
            // The instance is discarded; only the constructor's side effects matter.
            _ = new DatabaseService(dataRoot);
            return true;
        }

        return false;
    }
}
