using System.Diagnostics;
using System.Runtime.Loader;

namespace Sydelin.Tests;

/// <summary>
/// Runs the built installer (PelvaVio) under Mono as a user would, with HOME and Mono's
/// machine registry in a temporary folder and no display, so silent mode must not open a window.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    private static readonly string RepoRoot = FindRepoRoot();
    private static readonly string InstallerExe = Path.Combine(RepoRoot, "PelvaVio", "bin", Configuration, "net48", "PelvaVio.exe");
    private readonly string _root = Directory.CreateTempSubdirectory("pelvavio-").FullName;

    private string AppDir => Path.Combine(_root, "app");
    private string Home => Path.Combine(_root, "home");
    private string DesktopShortcut => Path.Combine(Home, "Desktop", "Sydelin.url");
    private string StartMenuShortcut => Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Sydelin.url");

    [Fact]
    public void SilentInstallCopiesProgramWritesDefaultsAndShortcuts()
    {
        var (code, output) = Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-webview2", "/schedule=weekly-start", "/warning-days=7", "/backup-label=KOPIA");

        Assert.True(code == 0, output);
        Assert.True(File.Exists(Path.Combine(AppDir, "Sydelin.dll")));
        Assert.Contains("URL=file:///", File.ReadAllText(DesktopShortcut));
        Assert.True(File.Exists(StartMenuShortcut));
        Assert.Contains("\"companyName\": \"\"", File.ReadAllText(Path.Combine(AppDir, "install-defaults.json")));

        // The installed Sydelin reads the file beside itself when it first creates its settings.
        var context = new AssemblyLoadContext("installed", isCollectible: true);
        try
        {
            var assembly = context.LoadFromAssemblyPath(Path.Combine(AppDir, "Sydelin.dll"));
            var service = Activator.CreateInstance(assembly.GetType("LanmeZa.DatabaseService", true)!, Path.Combine(_root, "data"))!;
            var settings = service.GetType().GetMethod("GetSettings")!.Invoke(service, null)!;
            object? Read(string name) => settings.GetType().GetProperty(name)!.GetValue(settings);
            Assert.Equal("weekly-start|7|KOPIA|", $"{Read("AutoBackupSchedule")}|{Read("BackupWarningDays")}|{Read("BackupDriveLabel")}|{Read("CompanyName")}");
        }
        finally
        {
            context.Unload();
        }
    }

    [Fact]
    public void InstallingAgainUpdatesFilesAndKeepsDataFolder()
    {
        Assert.Equal(0, Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-webview2").ExitCode);
        var program = Path.Combine(AppDir, "Sydelin.dll");
        File.WriteAllText(program, "old version");
        var data = Path.Combine(Home, ".local", "share", "FormularzeSerwisowePHUDortaTia", "Database", "_system", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);
        File.WriteAllText(data, "{\"companyName\":\"Serwis\"}");

        Assert.Equal(0, Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-webview2").ExitCode);

        Assert.NotEqual("old version", File.ReadAllText(program));
        Assert.Equal("{\"companyName\":\"Serwis\"}", File.ReadAllText(data));
    }

    [Fact]
    public void WebView2StepRunsBootstrapperOnlyWhenRuntimeMissingAndAsked()
    {
        var skipped = Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-shortcuts", "/no-webview2");
        Assert.DoesNotContain("Instalowanie Microsoft WebView2", skipped.Output);
        Assert.False(Directory.Exists(Path.Combine(Home, ".mono", "registry", "CurrentUser")));

        var installed = Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-shortcuts");
        Assert.True(installed.ExitCode == 0, installed.Output);
        Assert.Contains("stand-in: WebView2 runtime recorded", installed.Output);

        Assert.DoesNotContain("Instalowanie Microsoft WebView2", Install("/silent", "/accept-terms", "/dir=" + AppDir, "/no-run", "/no-shortcuts").Output);
    }

    [Fact]
    public void SwitchRules()
    {
        var refused = Install("/silent", "/dir=" + AppDir, "/no-run", "/no-webview2");
        Assert.NotEqual(0, refused.ExitCode);
        Assert.False(Directory.Exists(AppDir));

        var (code, output) = Install("-SILENT", "/Accept-Terms", "/DIR=" + AppDir, "/No-Shortcuts", "/no-run", "/NO-WEBVIEW2", "/schedule=off", "/Schedule=weekly-close", "/warning-days=abc");
        Assert.True(code == 0, output);
        var defaults = File.ReadAllText(Path.Combine(AppDir, "install-defaults.json"));
        Assert.Contains("\"autoBackupSchedule\": \"weekly-close\"", defaults);
        Assert.Contains("\"backupWarningDays\": 3", defaults);
        Assert.False(File.Exists(DesktopShortcut) || File.Exists(StartMenuShortcut));
    }

    [Fact]
    public void WizardAtItsMinimumSizeScrollsTheTermsCheckboxAboveTheButtonBar()
    {
        var probe = Path.Combine(RepoRoot, "tests", "InstallerLayoutProbe", "bin", Configuration, "net48", "InstallerLayoutProbe.exe");
        var (code, output) = Run("xvfb-run", "-a", "mono", probe, InstallerExe);
        // On a busy machine Mono now and then cannot open the new Xvfb display; a fresh one is tried.
        for (var retry = 0; retry < 4 && output.Contains("Could not open display"); retry++)
        {
            (code, output) = Run("xvfb-run", "-a", "mono", probe, InstallerExe);
        }

        Assert.True(code == 0, output);
        var parts = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(' ')).ToDictionary(part => part[0], part => part.Skip(1).Select(int.Parse).ToArray());
        Assert.True(parts["Terms"][1] <= parts["Bottom"][0], output);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private (int ExitCode, string Output) Install(params string[] args) =>
        Run("mono", [InstallerExe, .. args]);

    private (int ExitCode, string Output) Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        foreach (var name in info.Environment.Keys.Where(key => key.StartsWith("XDG_") || key == "DISPLAY").ToList())
        {
            info.Environment.Remove(name);
        }
        info.Environment["HOME"] = Home;
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine-registry");
        var stub = Path.Combine(RepoRoot, "stubs", "WebView2Bootstrapper", "bin", Configuration, "net48", "MicrosoftEdgeWebview2Setup.exe");
        info.Environment["SYDELIN_WEBVIEW2_URL"] = new Uri(stub).AbsoluteUri;
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), program + " did not finish");
        return (process.ExitCode, output + error.Result);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "PelvaVio")))
        {
            directory = directory.Parent!;
        }
        return directory.FullName;
    }
}
