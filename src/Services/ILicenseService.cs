/*
 * Declares license handling: a local trial that is loaded or created and can be bound to an
 * account, persistence of LicenseState, and asynchronous server calls for activation, orders,
 * validation, entitlement sync and usage, and device binding and unbinding. The server URL is
 * passed on each call rather than stored.
 */
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>Manages local trial state and online license activation requests.</summary>
public interface ILicenseService
{
    /// <summary>
    /// Offered plans are read-only through this interface.
    /// </summary>
    IReadOnlyList<PricingPlan> PricingPlans { get; }
    /// <summary>Loads the trial and creates it on first run if missing.</summary>
    LicenseState LoadOrCreateTrial();
    /// <summary>Binds the trial state to the given account.</summary>
    LicenseState BindTrialToAccount(string accountId, DateTime accountCreatedAtUtc);
    void Save(LicenseState state);
    /// <summary>Validates an online activation code.</summary>
    Task<LicenseActivationResult> ActivateAsync(string activationCode, string serverUrl, string appVersion, string accountToken);
    Task<LicenseOrderResponse> CreateOrderAsync(LicensePlan plan, string customerId, string serverUrl, string appVersion, string accountToken);
    /// <summary>
    /// This is the only call authorized by an order access token rather than an account token.
    /// </summary>
    Task<LicenseActivationResult> RefreshOrderAsync(string orderId, string accessToken, string serverUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes neither an account token nor a cancellation token.
    /// </summary>
    Task<LicenseActivationResult> ValidateCurrentAsync(string serverUrl, string appVersion);
    Task<LicenseActivationResult> SyncEntitlementsAsync(string serverUrl, string accountToken, string appVersion, CancellationToken cancellationToken = default);
    Task<LicenseEntitlementUsageResponse> RecordEntitlementUsageAsync(string serverUrl, string accountToken, string action, string idempotencyKey, CancellationToken cancellationToken = default);
    Task<LicenseDeviceListResponse> GetDevicesAsync(string serverUrl, string accountToken, string licenseId, CancellationToken cancellationToken = default);
    Task<LicenseDeviceOperationResponse> UnbindDeviceAsync(string serverUrl, string accountToken, string licenseId, string bindingId, CancellationToken cancellationToken = default);
    Task<LicenseDeviceBindingResult> BindDeviceAsync(string serverUrl, string accountToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous and takes no server arguments, so it returns a LicenseState without making a
    /// request through this interface.
    /// </summary>
    LicenseState ResetAfterDeviceUnbind();
}
