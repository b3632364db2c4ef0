/*
 * Data shapes for licensing. A license document pairs a payload with a signature string. The
 * payload records the license and key hash, customer, plan, seat count, activated device, validity
 * timestamps as strings, and features. A status response reports capability flags and details for
 * a caller, and an activation request carries a license as raw JSON text. Plan defaults to "PRO"
 * and MaxSeats to 1.
 */
namespace LanmeZa;

internal sealed class LicenseDocument
{
    public LicensePayload Payload { get; set; } = new();

    public string Signature { get; set; } = string.Empty;
}

internal sealed class LicensePayload
{
    public string LicenseId { get; set; } = string.Empty;

    public string LicenseKeyHash { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string Plan { get; set; } = "PRO";

    public int MaxSeats { get; set; } = 1;

    public string ActivatedDeviceHash { get; set; } = string.Empty;

    public string ActivatedDeviceName { get; set; } = string.Empty;

    public string IssuedAtUtc { get; set; } = string.Empty;

    public string ValidUntilUtc { get; set; } = string.Empty;

    public string OfflineUntilUtc { get; set; } = string.Empty;

    public string[] Features { get; set; } = [];
}

internal sealed class LicenseStatusResponse
{
    public bool IsLicensed { get; init; }

    public bool IsTrial { get; init; }

    public bool IsReadOnly { get; init; }

    public bool CanCreateOrder { get; init; }

    public bool CanPrint { get; init; }

    public bool CanUseInventory { get; init; }

    /// <summary>
    /// CanRead and CanUseBackups default to true, while the other capability flags default to
    /// false, so an object built without settings still allows reading and backups.
    /// </summary>
    public bool CanRead { get; init; } = true;

    public bool CanUseBackups { get; init; } = true;

    /// <summary>
    /// Status defaults to "missing" until a value is assigned.
    /// </summary>
    public string Status { get; init; } = "missing";

    public string Message { get; init; } = string.Empty;

    public string DeviceHash { get; init; } = string.Empty;

    public string DeviceName { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string Plan { get; init; } = string.Empty;

    public string LicenseId { get; init; } = string.Empty;

    public string ValidUntilUtc { get; init; } = string.Empty;

    public string OfflineUntilUtc { get; init; } = string.Empty;

    public string TrialUntilUtc { get; init; } = string.Empty;

    public string LicenseFilePath { get; init; } = string.Empty;

    public string[] Features { get; init; } = [];
}

internal sealed class LicenseActivationRequest
{
    /// <summary>
    /// The license arrives as a JSON string, not as a parsed LicenseDocument.
    /// </summary>
    public string LicenseJson { get; set; } = string.Empty;
}
