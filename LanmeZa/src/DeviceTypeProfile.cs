/*
 * Names a device type and the list of field names recorded for it.
 */
namespace LanmeZa;

internal sealed class DeviceTypeProfile
{
    public string TypeName { get; set; } = string.Empty;
    public List<string> Fields { get; set; } = new();
}
