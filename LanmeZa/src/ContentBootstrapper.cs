/*
 * Unpacks the form bundle embedded in the assembly into a per-user local application data folder
 * named after the bundle's lowercase SHA-256 hash, and returns that folder. A folder that already
 * holds login.html is reused. Otherwise the archive is extracted into a uniquely named staging
 * folder, checked for login.html and menu.html, then moved into place. If that move fails but the
 * target already holds login.html, the staging copy is deleted and the existing folder is
 * returned.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;

namespace LanmeZa;

internal static class ContentBootstrapper
{
    private const string BundleResourceName = "LanmeZa.Resources.FormularzeBundle.zip";

    public static string PrepareContent()
    {
        var baseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FormularzeSerwisowePHUDortaTia",
            "Content");
        Directory.CreateDirectory(baseDirectory);

        using var bundle = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResourceName)
            ?? throw new FileNotFoundException("Nie znaleziono wbudowanej paczki z formularzami.");

        if (!bundle.CanSeek)
        {
            throw new InvalidOperationException("Nie można odczytać wersji wbudowanej paczki z formularzami.");
        }

        var bundleVersion = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
        // Hashing reads the stream to its end, so it is rewound before ZipArchive reads it.
        bundle.Position = 0;

        var targetDirectory = Path.Combine(baseDirectory, bundleVersion);
        const string requiredPage = "login.html";
        if (File.Exists(Path.Combine(targetDirectory, requiredPage)))
        {
            return targetDirectory;
        }

        // A random suffix keeps concurrent extractions from sharing one staging folder.
        var stagingDirectory = Path.Combine(baseDirectory, $"{bundleVersion}.stage-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDirectory);

        try
        {
            using var archive = new ZipArchive(bundle, ZipArchiveMode.Read);
            archive.ExtractToDirectory(stagingDirectory, overwriteFiles: true);

            if (!File.Exists(Path.Combine(stagingDirectory, requiredPage)) ||
                !File.Exists(Path.Combine(stagingDirectory, "menu.html")))
            {
                throw new InvalidDataException("Wbudowana paczka nie zawiera ekranów wymaganych do uruchomienia programu.");
            }

            try
            {
                Directory.Move(stagingDirectory, targetDirectory);
                return targetDirectory;
            }
            catch (IOException) when (File.Exists(Path.Combine(targetDirectory, requiredPage)))
            {
                Directory.Delete(stagingDirectory, recursive: true);
                return targetDirectory;
            }
        }
        catch
        {
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, recursive: true);
            }

            throw;
        }
    }
}
