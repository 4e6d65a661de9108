/*
 * One device bound to a license, with display-ready date texts derived from its UTC timestamps.
 */
namespace evvoVel.Models;

public sealed class LicenseDeviceInfo
{
    public string LicenseId { get; set; } = string.Empty;

    public string BindingId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string DeviceType { get; set; } = "Windows PC";

    public string DeviceId { get; set; } = string.Empty;

    public DateTime AuthorizedAtUtc { get; set; }

    public DateTime LastUsedAtUtc { get; set; }

    public bool IsCurrentDevice { get; set; }

    public bool CanUnbind { get; set; } = true;

    public string Status { get; set; } = "ACTIVE";

    /// <summary>
    /// DateTime.MinValue marks an unset time and shows as -; any other value is converted from UTC
    /// to local time before formatting.
    /// </summary>
    public string AuthorizedAtText => AuthorizedAtUtc == DateTime.MinValue
        ? "-"
        : AuthorizedAtUtc.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>
    /// The current device always shows 刚刚 whatever its stored time; other devices follow the same
    /// unset rule.
    /// </summary>
    public string LastUsedText => IsCurrentDevice
        ? "刚刚"
        : LastUsedAtUtc == DateTime.MinValue
            ? "-"
            : LastUsedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
