using System.IO;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LanmeZa;

internal sealed class LicenseService
{
    private const int TrialDays = 30;
    private const int ClockRollbackToleranceHours = 12;
    private const string DeviceSalt = "FormularzeSerwisowePriviTec.Device.v1";

    private const string LicensePublicKeyXml = "<RSAKeyValue><Modulus>q5FmoI4UayktsSsp1Oi4rG70qHLxyFoIC4k/RdIHP7wM4YVzNToPqax5jPIgwoDzxJprMarnsMazCcm5vsDJfV7D3CZ4tOPk8jbx1Xfwo5JUQD3DKdGV4i8yMUbrtlXLtZW6T+uOCZVbiD3Sz9VdPifHo5xPzpHgRMLi/j8/q88xJHOU6auTF91Qz7UMXgH1keZbFI1zJ1Jzfcl8RCqP/vcHFI+fE3DkB9ZuGxqhiW/SSFSPxVd3oHPfvCvrDthHiXGn1fOV0ASgqErHndMeWnaCyq6lMiDfUI0KTACDhBswzmJbyZekSLwDSRiEZu3/r7UhL8I5He0KuE80MU8n8IvEeNseQdL6Bqu+p7zYg6YbWuSmpvjKsMgjoyLfxJsFXSt6aXGEaS/2dxI0B2hGwcGQjSySzP+8tIFjfGOZXwC/cEeHukdImxNHIhZJ3b8D9qW4tjLmVgKuc1JMIQ8gPQjhdv/BVk1IBo1XN7O+BpeXKnOHbyHB67kDC1W7tWbh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private readonly string _licenseDirectory;
    private readonly string _licensePath;
    private readonly string _trialPath;
    private readonly string _usageStatePath;
    private readonly object _syncRoot = new();

    public LicenseService(string appDataRoot)
    {
        _licenseDirectory = Path.Combine(appDataRoot, "License");
        _licensePath = Path.Combine(_licenseDirectory, "license.json");
        _trialPath = Path.Combine(_licenseDirectory, "trial.json");
        _usageStatePath = Path.Combine(_licenseDirectory, "usage-state.json");
        Directory.CreateDirectory(_licenseDirectory);
    }

    public LicenseStatusResponse GetStatus()
    {
        // One lock serializes reads and writes of the three state files within this instance.
        lock (_syncRoot)
        {
            var deviceHash = GetDeviceHash();
            var deviceName = Environment.MachineName;
            var now = DateTimeOffset.UtcNow;

            // The rollback check runs before the licence and the trial, so a clock set back locks
            // both, even a valid licence whose dates would pass at the false time.
            if (IsClockRollbackDetected(now, out var clockMessage))
            {
                return BuildLockedStatus("clock_rollback", clockMessage, deviceHash, deviceName);
            }

            if (TryLoadValidLicense(now, deviceHash, deviceName, out var licenseStatus))
            {
                UpdateUsageState(now);
                return licenseStatus;
            }

            var trialStatus = GetTrialStatus(now, deviceHash, deviceName);
            // Usage state is refreshed on both the licensed and the trial path, including when the
            // trial is locked, so every status query advances the rollback mark.
            UpdateUsageState(now);
            return trialStatus;
        }
    }

    public LicenseStatusResponse InstallOfflineLicense(string licenseJson)
    {
        if (string.IsNullOrWhiteSpace(licenseJson))
        {
            throw new ArgumentException("Wklej podpisany plik licencji JSON.");
        }

        lock (_syncRoot)
        {
            var document = JsonSerializer.Deserialize<LicenseDocument>(licenseJson, JsonOptions)
                           ?? throw new ArgumentException("Nie udalo sie odczytac pliku licencji.");

            // The stored file is re-serialized from the parsed document rather than copied, so it
            // is what TryLoadValidLicense later reads back; the signature still checks against the
            // canonical form of the payload, not this indented text.
            var normalizedJson = JsonSerializer.Serialize(document, JsonOptions);
            var deviceHash = GetDeviceHash();
            var deviceName = Environment.MachineName;
            var now = DateTimeOffset.UtcNow;

            if (!ValidateLicenseDocument(document, now, deviceHash, out var message, out var validUntil, out var offlineUntil))
            {
                throw new ArgumentException(message);
            }

            Directory.CreateDirectory(_licenseDirectory);
            File.WriteAllText(_licensePath, normalizedJson, Encoding.UTF8);
            // Installing also stamps the usage time, so a rollback is measured from this moment.
            UpdateUsageState(now);

            return BuildLicensedStatus(document.Payload!, validUntil, offlineUntil, deviceHash, deviceName);
        }
    }

    /// <summary>
    /// Each check re-reads all state from disk, so it reflects a licence installed or a clock
    /// changed since the last call.
    /// </summary>
    public void EnsureWriteAllowed()
    {
        var status = GetStatus();
        if (!status.CanCreateOrder)
        {
            throw new UnauthorizedAccessException(status.Message);
        }
    }

    public void EnsurePrintAllowed()
    {
        var status = GetStatus();
        if (!status.CanPrint)
        {
            throw new UnauthorizedAccessException(status.Message);
        }
    }

    public static string GetDeviceHash()
    {
        var machineGuid = ReadMachineGuid();
        // The salt, the registry MachineGuid and the machine name together form the device
        // identity; renaming the computer or reinstalling Windows changes the hash and unbinds
        // both the licence and the trial. If MachineGuid cannot be read, an empty part is joined
        // in and the hash still forms.
        var raw = string.Join("|", DeviceSalt, machineGuid, Environment.MachineName);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private bool TryLoadValidLicense(DateTimeOffset now, string deviceHash, string deviceName, out LicenseStatusResponse status)
    {
        // The default result is "missing", returned when no licence file exists; the caller then
        // falls back to the trial.
        status = BuildLockedStatus("missing", "Brak aktywnej licencji. Program dziala tylko w trybie podgladu, kopii zapasowej albo trial.", deviceHash, deviceName);
        if (!File.Exists(_licensePath))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(_licensePath, Encoding.UTF8);
            var document = JsonSerializer.Deserialize<LicenseDocument>(json, JsonOptions) ?? new LicenseDocument();
            if (!ValidateLicenseDocument(document, now, deviceHash, out var message, out var validUntil, out var offlineUntil))
            {
                status = BuildLockedStatus("invalid", message, deviceHash, deviceName);
                return false;
            }

            status = BuildLicensedStatus(document.Payload!, validUntil, offlineUntil, deviceHash, deviceName);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or CryptographicException or FormatException)
        {
            status = BuildLockedStatus("invalid", "Plik licencji jest uszkodzony albo niepodpisany.", deviceHash, deviceName);
            return false;
        }
    }

    private static bool ValidateLicenseDocument(
        LicenseDocument document,
        DateTimeOffset now,
        string deviceHash,
        out string message,
        out DateTimeOffset validUntil,
        out DateTimeOffset offlineUntil)
    {
        message = string.Empty;
        validUntil = DateTimeOffset.MinValue;
        offlineUntil = DateTimeOffset.MinValue;

        if (document.Payload == null || string.IsNullOrWhiteSpace(document.Signature))
        {
            message = "Licencja nie zawiera wymaganego podpisu.";
            return false;
        }

        if (!VerifySignature(document.Payload, document.Signature))
        {
            message = "Podpis licencji jest nieprawidlowy.";
            return false;
        }

        if (!string.Equals(document.Payload.ActivatedDeviceHash, deviceHash, StringComparison.OrdinalIgnoreCase))
        {
            message = "Licencja jest przypisana do innego komputera.";
            return false;
        }

        if (!DateTimeOffset.TryParse(document.Payload.ValidUntilUtc, out validUntil))
        {
            message = "Licencja ma nieprawidlowa date waznosci.";
            return false;
        }

        if (!DateTimeOffset.TryParse(document.Payload.OfflineUntilUtc, out offlineUntil))
        {
            message = "Licencja ma nieprawidlowy termin pracy offline.";
            return false;
        }

        // Expiry is checked before the offline deadline, so a licence past both reports expiry.
        if (validUntil < now)
        {
            message = "Licencja wygasla. Dane pozostaja dostepne, ale zapis i druk sa zablokowane.";
            return false;
        }

        if (offlineUntil < now)
        {
            message = "Termin weryfikacji offline minal. Odnow licencje, aby odblokowac zapis i druk.";
            return false;
        }

        message = "Licencja aktywna.";
        return true;
    }

    private LicenseStatusResponse GetTrialStatus(DateTimeOffset now, string deviceHash, string deviceName)
    {
        // A missing or unreadable trial file starts a fresh 30-day trial stamped with the current
        // time and device.
        var trial = LoadJson<TrialState>(_trialPath) ?? CreateTrial(now, deviceHash);
        if (!string.Equals(trial.DeviceHash, deviceHash, StringComparison.OrdinalIgnoreCase))
        {
            return BuildLockedStatus("trial_device_mismatch", "Trial byl aktywowany na innym komputerze.", deviceHash, deviceName);
        }

        if (!DateTimeOffset.TryParse(trial.StartedAtUtc, out var startedAt) ||
            !DateTimeOffset.TryParse(trial.TrialUntilUtc, out var trialUntil))
        {
            return BuildLockedStatus("trial_invalid", "Lokalny plik trial jest uszkodzony.", deviceHash, deviceName);
        }

        // A start time more than 12 hours in the future means the clock stood later when the trial
        // was created; this catches a rollback even when usage-state.json is missing.
        if (startedAt > now.AddHours(ClockRollbackToleranceHours))
        {
            return BuildLockedStatus("trial_invalid", "Wykryto nieprawidlowa date systemowa.", deviceHash, deviceName);
        }

        // The trial runs while trialUntil is at or after now, so it ends exactly 30 days after
        // StartedAtUtc, e.g. started at 10:00 UTC on day 1, it still passes at 10:00 UTC on day
        // 31.
        if (trialUntil >= now)
        {
            return new LicenseStatusResponse
            {
                IsTrial = true,
                CanCreateOrder = true,
                CanPrint = true,
                CanUseInventory = true,
                Status = "trial",
                Message = $"Aktywny trial. Po terminie program przejdzie w podglad i kopie zapasowe.",
                DeviceHash = deviceHash,
                DeviceName = deviceName,
                CustomerName = "Trial",
                Plan = "TRIAL",
                TrialUntilUtc = trialUntil.UtcDateTime.ToString("O"),
                LicenseFilePath = _licensePath,
                Features = new[] { "inventory", "backup", "reports", "print" }
            };
        }

        return BuildLockedStatus("trial_expired", "30-dniowy okres próbny wygasł. Dane pozostają dostępne, ale zapis i druk wymagają licencji.", deviceHash, deviceName);
    }

    private TrialState CreateTrial(DateTimeOffset now, string deviceHash)
    {
        var trial = new TrialState
        {
            DeviceHash = deviceHash,
            StartedAtUtc = now.UtcDateTime.ToString("O"),
            TrialUntilUtc = now.AddDays(TrialDays).UtcDateTime.ToString("O")
        };

        SaveJson(_trialPath, trial);
        return trial;
    }

    private static LicenseStatusResponse BuildLicensedStatus(
        LicensePayload payload,
        DateTimeOffset validUntil,
        DateTimeOffset offlineUntil,
        string deviceHash,
        string deviceName)
    {
        var features = payload.Features ?? Array.Empty<string>();
        // An empty or absent feature list grants inventory; a non-empty list grants it only when
        // "inventory" is named, compared case-insensitively.
        var canUseInventory = features.Length == 0 ||
                              Array.Exists(features, feature => string.Equals(feature, "inventory", StringComparison.OrdinalIgnoreCase));

        return new LicenseStatusResponse
        {
            IsLicensed = true,
            CanCreateOrder = true,
            CanPrint = true,
            CanUseInventory = canUseInventory,
            Status = "licensed",
            Message = "Licencja aktywna.",
            DeviceHash = deviceHash,
            DeviceName = deviceName,
            CustomerName = payload.CustomerName,
            Plan = payload.Plan,
            LicenseId = payload.LicenseId,
            ValidUntilUtc = validUntil.UtcDateTime.ToString("O"),
            OfflineUntilUtc = offlineUntil.UtcDateTime.ToString("O"),
            LicenseFilePath = string.Empty,
            Features = features
        };
    }

    private LicenseStatusResponse BuildLockedStatus(string status, string message, string deviceHash, string deviceName)
    {
        return new LicenseStatusResponse
        {
            IsReadOnly = true,
            Status = status,
            Message = message,
            DeviceHash = deviceHash,
            DeviceName = deviceName,
            LicenseFilePath = _licensePath
        };
    }

    private static bool VerifySignature(LicensePayload payload, string signature)
    {
        // The signed bytes are this re-serialization of the payload with camelCase names and no
        // indentation, not the text from the file, so the signer must produce identical JSON;
        // adding, renaming or reordering payload properties changes the bytes and invalidates
        // every issued licence.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, CanonicalJsonOptions);
        var signatureBytes = Convert.FromBase64String(signature);

        using var rsa = new RSACryptoServiceProvider();
        rsa.FromXmlString(LicensePublicKeyXml);
        return rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
    }

    private bool IsClockRollbackDetected(DateTimeOffset now, out string message)
    {
        message = string.Empty;
        var state = LoadJson<UsageState>(_usageStatePath);
        if (state == null || !DateTimeOffset.TryParse(state.LastSeenUtc, out var lastSeen))
        {
            return false;
        }

        // A 12-hour tolerance lets small clock corrections and time-zone changes pass: with last
        // seen at 20:00 UTC, a current time of 08:01 UTC the same day is accepted and 07:59 UTC
        // locks.
        if (now < lastSeen.AddHours(-ClockRollbackToleranceHours))
        {
            message = "Wykryto cofniecie zegara systemowego. Popraw date i uruchom program ponownie.";
            return true;
        }

        return false;
    }

    private void UpdateUsageState(DateTimeOffset now)
    {
        var current = LoadJson<UsageState>(_usageStatePath) ?? new UsageState();
        // LastSeenUtc only moves forward, so a run inside the tolerance window never lowers the
        // mark that later rollback checks compare against.
        if (!DateTimeOffset.TryParse(current.LastSeenUtc, out var lastSeen) || now > lastSeen)
        {
            current.LastSeenUtc = now.UtcDateTime.ToString("O");
            SaveJson(_usageStatePath, current);
        }
    }

    private static T? LoadJson<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            // Any read or parse failure yields default, which callers treat as absent state.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    private static void SaveJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Convert.ToString(registryKey?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private static readonly JsonSerializerOptions CanonicalJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private sealed class TrialState
    {
        public string DeviceHash { get; set; } = string.Empty;
        public string StartedAtUtc { get; set; } = string.Empty;
        public string TrialUntilUtc { get; set; } = string.Empty;
    }

    private sealed class UsageState
    {
        public string LastSeenUtc { get; set; } = string.Empty;
    }
}
