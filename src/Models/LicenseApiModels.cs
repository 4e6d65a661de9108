/*
 * Data shapes for the licence API: a signed licence, a payment order that can carry the issued
 * licence, today's remaining import count, a plan's display texts and the progress of a cloud
 * scene download. They only hold values; no signing, checking, pricing or formatting happens here.
 */
namespace evvoVel.Models;

/// <summary>A licence issued and signed by the licence server.</summary>
public sealed class SignedLicense
{
    public string LicenseId { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public LicensePlan Plan { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public string MachineHash { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 rather than 0, so a new instance allows one device.
    /// </summary>
    public int MaxDevices { get; set; } = 1;
    public string[] Features { get; set; } = Array.Empty<string>();
    public string Signature { get; set; } = string.Empty;
    public bool IsOfflineAuthorization { get; set; }
    public DateTime? OfflineAuthorizedUntilUtc { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
}

public sealed class LicenseOrderResponse
{
    public string OrderId { get; set; } = string.Empty;
    public string PayUrl { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public LicensePlan Plan { get; set; }
    public decimal Amount { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public LicenseOrderStatus Status { get; set; }
    /// <summary>
    /// Nullable, so an order can exist without a licence.
    /// </summary>
    public SignedLicense? License { get; set; }
}

public sealed class LicenseEntitlementUsageResponse
{
    public int RemainingImportsToday { get; set; }
}

public sealed class PricingPlan
{
    public LicensePlan Plan { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PriceText { get; set; } = string.Empty;
    public string DurationText { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public sealed class CloudSceneDownloadProgress
{
    public long DownloadedBytes { get; set; }
    /// <summary>
    /// Nullable because the total size may be unknown; without it no percentage can be worked out
    /// from DownloadedBytes.
    /// </summary>
    public long? TotalBytes { get; set; }
    public double BytesPerSecond { get; set; }
}
