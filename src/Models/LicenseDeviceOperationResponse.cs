/*
 * Result of a device operation, with a code, a message, a bound flag, device counts and a refresh
 * flag; MaxDevices defaults to 1.
 */
namespace evvoVel.Models;

public sealed class LicenseDeviceOperationResponse
{
    public bool Success { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public bool DeviceBound { get; set; }

    public int UsedDevices { get; set; }

    public int MaxDevices { get; set; } = 1;

    public bool RequiresRefresh { get; set; }
}
