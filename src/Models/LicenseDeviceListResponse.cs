/*
 * Device list reply for one activation code; MaxDevices reads as 1 when it is not set.
 */
namespace evvoVel.Models;

public sealed class LicenseDeviceListResponse
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public string ActivationCode { get; set; } = string.Empty;

    public int MaxDevices { get; set; } = 1;

    public List<LicenseDeviceInfo> Devices { get; set; } = [];
}
