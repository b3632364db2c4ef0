// STAND-IN, NOT MICROSOFT'S BOOTSTRAPPER. It installs nothing: it only records a WebView2 runtime
// version where the installer looks for one (under Mono, the registry kept in the user's home
// folder), so the installer's WebView2 step can be tested on a machine without the real one.
using System;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0)
        {
            Console.Error.WriteLine("stand-in: expected /silent /install");
            return 1;
        }
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
        key.SetValue("pv", "120.0.0.0");
        Console.WriteLine("stand-in: WebView2 runtime recorded as installed");
        return 0;
    }
}
