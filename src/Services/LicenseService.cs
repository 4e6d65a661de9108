/*
 * Keeps the app's license state in a JSON file under local application data. It creates and
 * reshapes local trials, and it accepts signed licenses from offline codes, activation, paid
 * orders, online validation and account entitlement sync. Every signed license passes through
 * SaveServerLicense, which checks signature, product, expiry and machine before anything is
 * persisted. Save always refreshes the LocalLicenseGuard record first and clamps local trials to
 * the guard's trial window. Load re-verifies the stored file on each call through
 * NormalizeLoadedState, so a tampered or revoked server state is returned inactive. Most network
 * methods catch failures and report them as a result with Success false instead of throwing.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 本地授权服务：通过 LicenseApiClient 与授权服务器交互，并在本地保存授权状态。
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Used only by LoadOrCreateTrial to recognize trial expiries that were stored as
    /// ActivatedAtUtc plus seven days, so they can be recomputed with the current TrialDays.
    /// </summary>
    private const int LegacyTrialDays = 7;
    public const int DefaultTrialDays = 7;

    /// <summary>服务器可通过 /api/plans 的 Trial 记录同步试用天数；客户端保留安全下限。</summary>
    public static int TrialDays { get; private set; } = 7;

    // 价格常量（仅作展示）
    public const decimal MonthlyPrice = 199;
    public const decimal YearlyPrice = 799;

    /// <summary>
    /// The list is rebuilt on every read, so the trial DurationText always shows the TrialDays
    /// value in effect at that moment, including one synced from the server.
    /// </summary>
    public IReadOnlyList<PricingPlan> PricingPlans => BuildPricingPlans();

    private static IReadOnlyList<PricingPlan> BuildPricingPlans() =>
    [
        new()
        {
            Plan = LicensePlan.Trial,
            Name = "体验版",
            PriceText = "0 元",
            DurationText = $"{TrialDays} 天",
            Description = "注册即享专业版完整体验，每日可导入 5 次场景，支持 1 台设备。"
        },
        new()
        {
            Plan = LicensePlan.Monthly,
            Name = "月付版",
            PriceText = $"¥{MonthlyPrice:0}",
            DurationText = "30 天",
            Description = "无限场景导入，完整使用官方场景库与专业功能，支持 1 台设备。"
        },
        new()
        {
            Plan = LicensePlan.Yearly,
            Name = "专业版",
            PriceText = $"¥{YearlyPrice:0}",
            DurationText = "365 天",
            Description = "包含月付版全部权益，支持 2 台设备并享受优先技术支持。"
        }
    ];

    /// <summary>由授权端接口写入试用天数；客户端只接受 1 到 365 天。</summary>
    public static void SetServerTrialDays(int days)
    {
        // Values outside 1 to 365 are dropped silently and TrialDays keeps its previous value. For
        // example, 0 or 400 are ignored, while 14 sets the trial to 14 days.
        if (days is < 1 or > 365 || days == TrialDays)
        {
            return;
        }
        TrialDays = days;
    }

    /// <summary>
    /// Makes a single GET to /api/plans with a 3-second timeout. The body may be either a bare JSON
    /// array or an object with a "plans" array. Returns true only when a Trial entry with an
    /// in-range integer durationDays was found and applied. A timeout, HTTP error or bad JSON is
    /// swallowed and returns false.
    /// </summary>
    public static async Task<bool> TrySyncTrialDaysFromServerAsync(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return false;
        }

        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // TrimEnd('/') keeps a base address that ends with a slash from producing a double
            // slash before the endpoint path.
            var json = await http.GetStringAsync(serverUrl.TrimEnd('/') + "/api/plans").ConfigureAwait(false);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // When neither shape matches, the default JsonElement has ValueKind Undefined, so the
            // array check below rejects it.
            var plans = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                ? document.RootElement
                : document.RootElement.TryGetProperty("plans", out var array) ? array : default;

            if (plans.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return false;
            }

            foreach (var plan in plans.EnumerateArray())
            {
                if (plan.TryGetProperty("plan", out var code) &&
                    string.Equals(code.GetString(), nameof(LicensePlan.Trial), StringComparison.OrdinalIgnoreCase) &&
                    plan.TryGetProperty("durationDays", out var duration) &&
                    duration.TryGetInt32(out var value))
                {
                    // The first Trial entry with an integer duration ends the search. An
                    // out-of-range value returns false here instead of looking at later entries.
                    if (value is < 1 or > 365)
                    {
                        return false;
                    }

                    SetServerTrialDays(value);
                    // Returns true even when the value equals the current TrialDays, which
                    // SetServerTrialDays treats as a no-op.
                    return true;
                }
            }
        }
        catch
        {
            // 保持离线或旧版服务器时的本地保护默认值。
        }

        return false;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string LicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evvoVel",
        "license.json");

    /// <summary>
    /// Each LicenseService instance owns its own API client, signature verifier and rollback guard.
    /// The guard is reloaded from its own storage on each use instead of being cached here.
    /// </summary>
    private readonly LicenseApiClient _apiClient = new();
    private readonly SignedLicenseVerifier _verifier = new();
    private readonly LocalLicenseGuard _guard = new();

    /// <summary>
    /// Load has already re-verified and normalized any stored state. A file exists: only a local
    /// legacy trial is touched. No file, or an unreadable one: a new trial is built from the guard
    /// record, so deleting the license file does not restart the trial window.
    /// </summary>
    public LicenseState LoadOrCreateTrial()
    {
        var now = DateTime.UtcNow;
        var state = Load();
        if (state is not null)
        {
            // 兼容旧版构建写入的本地 Trial 到期时间；服务端授权保持原样。
            var oldTrialDeadline = state.ActivatedAtUtc.AddDays(LegacyTrialDays);
            // This rewrites only locally created trials whose expiry is MaxValue or within one
            // minute of the seven-day legacy deadline. The expiry is recomputed with the current
            // TrialDays. Server and offline licences are returned unchanged.
            if (state.IsTrial && !state.IsServerIssued && !state.IsOfflineAuthorization &&
                (state.ExpiresAtUtc == DateTime.MaxValue || Math.Abs((state.ExpiresAtUtc - oldTrialDeadline).TotalMinutes) < 1D))
            {
                // Example: activated on day 1, legacy expiry on day 8, TrialDays now 14, so the
                // expiry becomes day 15. Save then clamps it with MinUtc against the guard's
                // TrialExpiresAtUtc, so it cannot exceed the guard's window.
                state.ExpiresAtUtc = state.ActivatedAtUtc.AddDays(TrialDays);
                Save(state);
            }
            return state;
        }

        // A detected clock rollback makes the new trial expire immediately (ExpiresAtUtc = now)
        // instead of granting the guard's window.
        var guard = _guard.LoadOrCreate(now, TrialDays);
        var state2 = new LicenseState
        {
            CustomerId = guard.TrialAccountId,
            Plan = LicensePlan.Trial,
            ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now),
            ExpiresAtUtc = guard.RollbackDetected ? now : guard.TrialExpiresAtUtc,
            IsTrial = true,
            MachineHash = MachineFingerprintService.GetMachineHash()
        };
        Save(state2);
        return state2;
    }

    /// <summary>
    /// Leaves a server-issued license in place. Otherwise the guard decides which account owns this
    /// machine's trial. The trial keeps its window only when the guard's TrialAccountId matches the
    /// trimmed accountId, ignoring case. When the guard keeps a different account, or a rollback
    /// was detected, the returned trial expires now.
    /// </summary>
    public LicenseState BindTrialToAccount(string accountId, DateTime accountCreatedAtUtc)
    {
        var current = Load();
        if (current?.IsServerIssued == true)
        {
            return current;
        }

        var now = DateTime.UtcNow;
        var guard = _guard.BindTrialToAccount(now, accountId, accountCreatedAtUtc, TrialDays);
        var isNewBinding = !string.IsNullOrWhiteSpace(guard.TrialAccountId) &&
                           string.Equals(guard.TrialAccountId, accountId.Trim(),
                               StringComparison.OrdinalIgnoreCase);

        var state = new LicenseState
        {
            CustomerId = guard.TrialAccountId,
            Plan = LicensePlan.Trial,
            ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now),
            ExpiresAtUtc = guard.RollbackDetected || !isNewBinding ? now : guard.TrialExpiresAtUtc,
            IsTrial = true,
            IsServerIssued = false,
            MachineHash = MachineFingerprintService.GetMachineHash(),
            MaxDevices = 1
        };
        Save(state);
        return state;
    }

    /// <summary>
    /// The order matters. The guard record is loaded first so that NormalizeBeforeSave can clamp a
    /// local trial to it. The guard is updated next, and only then is the file written. A revoked
    /// state passes its LicenseId to the guard, and NormalizeLoadedState later rejects any stored
    /// license whose ID is on that list.
    /// </summary>
    public void Save(LicenseState state)
    {
        var now = DateTime.UtcNow;
        // 每次持久化授权前都刷新防回退记录。
        var guard = _guard.LoadOrCreate(now, TrialDays);
        NormalizeBeforeSave(state, guard, now);
        _guard.UpdateFromState(guard, now, state.IsRevoked ? state.LicenseId : null);

        var directory = Path.GetDirectoryName(LicensePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Overwrites the whole file with indented JSON. Nothing is merged with the previous
        // contents.
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    /// <summary>
    /// An offline code is handled locally, with no network call. Any other code goes to the server.
    /// The returned license is first verified with the public key cached in the current state; if
    /// that fails or no key is cached, a fresh key is fetched from the server. Exceptions return a
    /// failed result that carries no State.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(
        string activationCode,
        string serverUrl,
        string appVersion,
        string accountToken)
    {
        // Example: " ab cd-ef " becomes "ABCD-EF". This normalized form is used both for the
        // stored hash and for the stored code, so differently spaced or cased entries of one code
        // hash the same.
        var normalizedActivationCode = NormalizeActivationCode(activationCode);

        // 离线激活码：无需网络，本地验证签名
        if (OfflineLicenseCodeService.LooksLikeOfflineCode(activationCode))
        {
            // The offline reader and the server call both receive the raw code as entered. Only
            // the hash and the stored copy use the normalized form.
            if (!OfflineLicenseCodeService.TryRead(activationCode, out var offlineLicense, out var offlineErr))
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = offlineErr
                };
            }

            var offlineHash = HashActivationCode(normalizedActivationCode);
            // The offline path uses whatever signing key is cached in the current state, and it
            // has no server fallback if verification with that key fails.
            return SaveServerLicense(
                offlineLicense!,
                offlineHash,
                $"离线激活成功，授权有效期至 {offlineLicense!.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}。",
                Load()?.SigningPublicKeyPem,
                normalizedActivationCode);
        }

        try
        {
            var response = await _apiClient.ActivateAsync(
                serverUrl,
                accountToken,
                activationCode,
                MachineFingerprintService.GetMachineHash(),
                appVersion);

            if (!response.Success || response.License is null)
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(response.Message) ? "激活失败。" : response.Message
                };
            }

            // Load returns null when there is no file, so the null-conditional falls back to an
            // empty key and skips straight to fetching the server key.
            var cachedKey = Load()?.SigningPublicKeyPem ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(cachedKey))
            {
                var cachedHash = HashActivationCode(normalizedActivationCode);
                var result = SaveServerLicense(
                    response.License,
                    cachedHash,
                    $"激活成功，授权有效期至 {response.License.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}。",
                    cachedKey,
                    normalizedActivationCode);
                // A failed attempt here, for example a signature that does not verify with the
                // cached key, is not returned. Control falls through to fetch the current key and
                // try again.
                if (result.Success)
                {
                    return result;
                }
            }

            var serverPublicKey = await _apiClient.GetSigningPublicKeyAsync(serverUrl);
            var activationHash = HashActivationCode(normalizedActivationCode);
            return SaveServerLicense(
                response.License,
                activationHash,
                $"激活成功，授权有效期至 {response.License.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}。",
                serverPublicKey,
                normalizedActivationCode);
        }
        catch (Exception ex)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "无法连接授权服务器：" + ex.Message
            };
        }
    }

    public async Task<LicenseOrderResponse> CreateOrderAsync(
        LicensePlan plan,
        string customerId,
        string serverUrl,
        string appVersion,
        string accountToken)
    {
        // Forwards the order request to the API client and adds this machine's fingerprint hash.
        return await _apiClient.CreateOrderAsync(
            serverUrl,
            plan,
            customerId,
            MachineFingerprintService.GetMachineHash(),
            appVersion,
            accountToken);
    }

    /// <summary>
    /// 使用 OrderId 查询订单状态；订单已签发时下载并保存授权。
    /// </summary>
    public async Task<LicenseActivationResult> RefreshOrderAsync(string orderId, string accessToken, string serverUrl, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _apiClient.GetOrderAsync(serverUrl, orderId, accessToken, cancellationToken);
            // Any status other than Issued, or an Issued order that has no license attached, is
            // reported as not ready yet. Nothing is saved in that case.
            if (result.Status != LicenseOrderStatus.Issued || result.License is null)
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = $"订单当前状态：{result.Status}。付款确认后再刷新即可领取授权。"
                };
            }

            var publicKey = await _apiClient.GetSigningPublicKeyAsync(serverUrl, cancellationToken);
            // Order licenses have no activation code, so the hash of the OrderId fills
            // ActivationCodeHash and the stored ActivationCode stays empty.
            return SaveServerLicense(
                result.License,
                HashActivationCode(result.OrderId),
                $"订单 {result.OrderId} 已签发，授权已更新。",
                publicKey);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the caller's token cancels the operation. Every
            // other failure becomes a failed result.
            throw;
        }
        catch (Exception ex)
        {
            return new LicenseActivationResult { Success = false, Message = "刷新订单失败：" + ex.Message };
        }
    }

    /// <summary>
    /// 联网校验当前服务端授权。
    /// </summary>
    public async Task<LicenseActivationResult> ValidateCurrentAsync(string serverUrl, string appVersion)
    {
        // An offline authorization always yields Success false, even while it is active. Only the
        // message differs, and the state is returned so the caller can still use it.
        var current = LoadOrCreateTrial();
        if (current.IsOfflineAuthorization)
        {
            return current.IsActive(DateTime.UtcNow)
                ? new LicenseActivationResult { Success = false, Message = "当前为后台签发的离线授权。", State = current }
                : new LicenseActivationResult { Success = false, Message = "离线授权已过期，请重新联网授权。", State = current };
        }

        // A local trial, or a server state without a LicenseId, is judged only by IsActive and
        // never contacts the server.
        if (!current.IsServerIssued || string.IsNullOrWhiteSpace(current.LicenseId))
        {
            return new LicenseActivationResult
            {
                Success = current.IsActive(DateTime.UtcNow),
                Message = current.IsActive(DateTime.UtcNow) ? "当前为本地体验版权益。" : "当前试用授权已过期。",
                State = current
            };
        }

        try
        {
            var response = await _apiClient.ValidateAsync(
                serverUrl,
                current.LicenseId,
                MachineFingerprintService.GetMachineHash(),
                appVersion);

            if (response.Valid && response.License is not null)
            {
                // The cached key is tried first, and a freshly fetched key is used only when that
                // attempt fails. This is the same fallback that ActivateAsync and
                // SyncEntitlementsAsync use.
                var publicKey = string.IsNullOrWhiteSpace(current.SigningPublicKeyPem)
                    ? await _apiClient.GetSigningPublicKeyAsync(serverUrl)
                    : current.SigningPublicKeyPem;
                var result = SaveServerLicense(
                    response.License,
                    current.ActivationCodeHash,
                    string.IsNullOrWhiteSpace(response.Message) ? "授权在线校验通过。" : response.Message,
                    publicKey,
                    current.ActivationCode);
                if (!result.Success)
                {
                    publicKey = await _apiClient.GetSigningPublicKeyAsync(serverUrl);
                    result = SaveServerLicense(
                        response.License,
                        current.ActivationCodeHash,
                        string.IsNullOrWhiteSpace(response.Message) ? "授权在线校验通过。" : response.Message,
                        publicKey,
                        current.ActivationCode);
                }

                if (result.Success && result.State is not null)
                {
                    // SaveServerLicense has already written the file. The guard confirmation and
                    // the flag overrides below lead to a second Save so that they are persisted
                    // too.
                    _guard.ConfirmOnlineLicense(result.State.LicenseId, DateTime.UtcNow);
                    // 在线校验通过后恢复为正常状态，并标记设备已绑定。
                    result.State.ServerStatus = "ACTIVE";
                    result.State.DeviceAction = "NONE";
                    result.State.DeviceBound = true;
                    Save(result.State);
                }
                return result;
            }

            // The server reports a failure only as message text, so the text is mapped to a status
            // code before the state is changed.
            var failureStatus = ResolveValidationFailureStatus(response.Message);
            if (IsExplicitInactiveServerStatus(failureStatus))
            {
                current = MarkServerLicenseInactive(
                    current,
                    serverLicense: null,
                    customerId: current.CustomerId,
                    licenseId: current.LicenseId,
                    expiresAtUtc: current.ExpiresAtUtc,
                    status: failureStatus,
                    now: DateTime.UtcNow);
            }
            else if (failureStatus is "BIND_REQUIRED" or "DEVICE_MISMATCH")
            {
                // 设备未绑定或不匹配时要求重新绑定，账号状态保持有效。
                current.ServerStatus = "ACTIVE";
                // The device action records which rebind case applied: BIND_REQUIRED or
                // DEVICE_MISMATCH.
                current.DeviceAction = failureStatus;
                current.DeviceBound = false;
                Save(current);
            }

            // Any non-valid response returns Success false together with the possibly updated
            // state. An unrecognized failure message leaves the cached license untouched.
            return new LicenseActivationResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(response.Message) ? "授权服务器暂未返回完整状态，已保留上次验证通过的授权。" : response.Message,
                State = current
            };
        }
        catch (Exception ex)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = current.IsActive(DateTime.UtcNow)
                    ? "暂时无法连接授权服务器，已保留上次验证通过的授权：" + ex.Message
                    : "无法连接授权服务器，且本地授权当前不可用：" + ex.Message,
                State = current
            };
        }
    }

    /// <summary>
    /// 用当前账号的完整后台套餐覆盖客户端缓存；有设备绑定时刷新签名授权。
    /// 网络失败时返回当前本地状态。
    /// </summary>
    public async Task<LicenseActivationResult> SyncEntitlementsAsync(
        string serverUrl,
        string accountToken,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        // An active offline authorization that is not yet read-only skips the network entirely and
        // reports success with its offline-until time.
        var cached = LoadOrCreateTrial();
        if (cached.IsOfflineAuthorization &&
            cached.IsActive(DateTime.UtcNow) &&
            !cached.IsOfflineReadOnly(DateTime.UtcNow))
        {
            return new LicenseActivationResult
            {
                Success = true,
                Message = $"离线使用权限有效至 {cached.OfflineAuthorizedUntilUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}。",
                State = cached
            };
        }

        try
        {
            var response = await _apiClient.CheckEntitlementsAsync(
                serverUrl,
                accountToken,
                MachineFingerprintService.GetMachineHash(),
                appVersion,
                cancellationToken);
            var effectiveNow = DateTime.UtcNow;
            // The state is reloaded after the network await, so any changes saved during the call
            // are picked up.
            var current = LoadOrCreateTrial();
            var normalizedStatus = (response.Status ?? string.Empty).Trim().ToUpperInvariant();
            // All four conditions must hold. Example: status "active " normalizes to ACTIVE, but a
            // license whose ExpiresAtUtc is one second in the past still fails the check.
            var hasCompleteActiveTerms = response.License is not null &&
                normalizedStatus == "ACTIVE" &&
                !response.License.IsRevoked &&
                response.License.ExpiresAtUtc > effectiveNow;

            if (hasCompleteActiveTerms)
            {
                var publicKey = string.IsNullOrWhiteSpace(current.SigningPublicKeyPem)
                    ? await _apiClient.GetSigningPublicKeyAsync(serverUrl, cancellationToken)
                    : current.SigningPublicKeyPem;
                // A code sent by the server replaces the stored one. When the server sends none,
                // the existing code and its existing hash are kept.
                var responseCode = string.IsNullOrWhiteSpace(response.ActivationCode)
                    ? current.ActivationCode
                    : response.ActivationCode.Trim();
                var activationHash = string.IsNullOrWhiteSpace(responseCode)
                    ? current.ActivationCodeHash
                    : HashActivationCode(responseCode);

                var result = SaveServerLicense(
                    response.License!,
                    activationHash,
                    string.IsNullOrWhiteSpace(response.Message) ? "账号权益已同步。" : response.Message,
                    publicKey,
                    responseCode);
                if (!result.Success)
                {
                    publicKey = await _apiClient.GetSigningPublicKeyAsync(serverUrl, cancellationToken);
                    result = SaveServerLicense(
                        response.License!,
                        activationHash,
                        string.IsNullOrWhiteSpace(response.Message) ? "账号权益已同步。" : response.Message,
                        publicKey,
                        responseCode);
                }
                // A license that fails verification with both the cached and the fetched key
                // returns the failure without changing the saved state.
                if (!result.Success || result.State is null)
                {
                    return result;
                }
                current = result.State;
            }
            else
            {
                // 只有账号/设备明确给出失效或解绑状态时，客户端才无条件降级；响应不完整则保留旧授权。
                if (IsExplicitInactiveServerStatus(normalizedStatus))
                {
                    // Only the explicit inactive statuses listed in IsExplicitInactiveServerStatus
                    // reach this call, so the state is marked revoked using the response's IDs and
                    // expiry.
                    current = MarkServerLicenseInactive(
                            current,
                            response.License,
                            response.UserId,
                            response.LicenseId,
                            response.ExpireTimeUtc,
                            string.IsNullOrWhiteSpace(normalizedStatus) ? "EXPIRED" : normalizedStatus,
                            effectiveNow);
                }
                else
                {
                    // An incomplete or unrecognized response returns the cached state unchanged
                    // and unsaved.
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = string.IsNullOrWhiteSpace(response.Message)
                            ? "授权服务器暂未返回完整状态，已保留上次验证通过的授权。"
                            : response.Message + "（已保留上次验证通过的授权）",
                        State = current
                    };
                }
            }

            if (!hasCompleteActiveTerms)
            {
                // Only the branch that marked the state inactive reaches here; that state is
                // returned with Success false.
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(response.Message) ? "当前授权已失效。" : response.Message,
                    State = current
                };
            }

            // The account fields from the response are laid over the verified state. Because
            // IsServerIssued is set, NormalizeBeforeSave leaves these values alone when they are
            // saved.
            current.CustomerId = response.UserId;
            current.Plan = response.Plan;
            current.LicenseId = response.LicenseId ?? string.Empty;
            current.ActivatedAtUtc = response.StartTimeUtc ?? current.ActivatedAtUtc;
            // A missing expire time makes the state expire immediately instead of keeping the
            // license's own expiry.
            current.ExpiresAtUtc = response.ExpireTimeUtc ?? effectiveNow;
            // The counts are clamped so that bad server values stay usable. For example,
            // MaxDevices 0 becomes 1 and UsedDevices -2 becomes 0.
            current.MaxDevices = Math.Max(1, response.MaxDevices);
            current.Features = response.Features ?? [];
            current.ServerStatus = normalizedStatus;
            current.DeviceAction = string.IsNullOrWhiteSpace(response.DeviceAction) ? "NONE" : response.DeviceAction;
            current.DeviceBound = response.DeviceBound;
            current.UsedDevices = Math.Max(0, response.UsedDevices);
            current.DailyImportLimit = response.DailyImportLimit;
            current.RemainingImportsToday = response.RemainingImportsToday;
            current.IsTrial = response.Plan == LicensePlan.Trial;
            current.IsServerIssued = response.License is not null;
            // This compares the raw response.Status with exact case, unlike the normalizedStatus
            // used for hasCompleteActiveTerms.
            current.IsRevoked = response.Status is "REVOKED" or "EXPIRED";
            current.RevokedAtUtc = current.IsRevoked ? effectiveNow : null;
            if (response.Status == "ACTIVE" && current.DeviceBound && response.License is not null)
            {
                _guard.ConfirmOnlineLicense(current.LicenseId, effectiveNow);
            }
            Save(current);

            return new LicenseActivationResult
            {
                Success = response.Status == "ACTIVE",
                Message = string.IsNullOrWhiteSpace(response.Message) ? "账号权益已同步。" : response.Message,
                State = current
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The state is loaded again in the catch because the one inside the try is out of
            // scope here. The message tells whether the cached license is still usable.
            var current = LoadOrCreateTrial();
            return new LicenseActivationResult
            {
                Success = false,
                Message = current.IsActive(DateTime.UtcNow)
                    ? "同步账号权益失败，已保留上次验证通过的授权：" + ex.Message
                    : "同步账号权益失败，且本地授权当前不可用：" + ex.Message,
                State = current
            };
        }
    }

    /// <summary>
    /// Any failure, cancellation included, comes back as null rather than an exception.
    /// </summary>
    public async Task<LicenseEntitlementUsageResponse?> RecordEntitlementUsageAsync(
        string serverUrl,
        string accountToken,
        string action,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _apiClient.RecordEntitlementUsageAsync(
                serverUrl,
                accountToken,
                action,
                idempotencyKey,
                cancellationToken);
        }
        catch
        {
            // 任何异常都返回 null，由调用方决定是否允许离线本地使用。
            return null;
        }
    }

    /// <summary>
    /// Forwards the device list request to the API client and adds this machine's fingerprint hash.
    /// </summary>
    public Task<LicenseDeviceListResponse> GetDevicesAsync(
        string serverUrl,
        string accountToken,
        string licenseId,
        CancellationToken cancellationToken = default)
        => _apiClient.GetDevicesAsync(serverUrl,
            accountToken,
            licenseId,
            MachineFingerprintService.GetMachineHash(),
            cancellationToken);

    /// <summary>
    /// Forwards the unbind request to the API client and adds this machine's fingerprint hash.
    /// </summary>
    public Task<LicenseDeviceOperationResponse> UnbindDeviceAsync(
        string serverUrl,
        string accountToken,
        string licenseId,
        string bindingId,
        CancellationToken cancellationToken = default)
        => _apiClient.UnbindDeviceAsync(serverUrl,
            accountToken,
            licenseId,
            MachineFingerprintService.GetMachineHash(),
            bindingId,
            cancellationToken);

    /// <summary>
    /// Besides the fingerprint hash, binding also sends the OS machine name and a fixed client name
    /// string.
    /// </summary>
    public Task<LicenseDeviceBindingResult> BindDeviceAsync(
        string serverUrl,
        string accountToken,
        CancellationToken cancellationToken = default)
        => _apiClient.BindDeviceAsync(serverUrl,
            accountToken,
            MachineFingerprintService.GetMachineHash(),
            Environment.MachineName,
            "calneRel Virtual Set Manager",
            cancellationToken);

    /// <summary>服务端确认当前账号已无设备绑定时，丢弃本机设备绑定签名但保留试用到期时间，防止回滚重置试用期。</summary>
    public LicenseState ResetAfterDeviceUnbind()
    {
        // The trial start and expiry come from the guard record, so building a fresh state here
        // does not extend the trial. A detected rollback makes the trial expire now.
        var now = DateTime.UtcNow;
        var guard = _guard.LoadOrCreate(now, TrialDays);
        var state = new LicenseState
        {
            CustomerId = guard.TrialAccountId,
            Plan = LicensePlan.Trial,
            ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now),
            ExpiresAtUtc = guard.RollbackDetected ? now : guard.TrialExpiresAtUtc,
            IsTrial = true,
            IsServerIssued = false,
            MachineHash = MachineFingerprintService.GetMachineHash(),
            MaxDevices = 1
        };
        Save(state);
        return state;
    }

    /// <summary>
    /// Checks run in this order: signature, product name, expiry, machine binding. The first check
    /// that fails returns a result without State, and nothing is saved. On success the stored state
    /// is rebuilt entirely from the license, so fields from an earlier state are not carried over.
    /// </summary>
    private LicenseActivationResult SaveServerLicense(
        SignedLicense license,
        string activationHash,
        string successMessage,
        string? signingPublicKeyPem = null,
        string? activationCode = null)
    {
        var machineHash = MachineFingerprintService.GetMachineHash();
        if (!_verifier.Verify(license, signingPublicKeyPem))
        {
            return new LicenseActivationResult { Success = false, Message = "服务端授权签名校验失败。" };
        }

        // The product must equal this fixed name, ignoring case. A license for another product is
        // rejected even when its signature is valid.
        if (!string.Equals(license.Product, "WelriRix", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseActivationResult { Success = false, Message = "授权产品不匹配。" };
        }

        if (license.ExpiresAtUtc <= DateTime.UtcNow)
        {
            return new LicenseActivationResult { Success = false, Message = "授权已过期。" };
        }

        // The license's machine hash must match this machine under the rules in
        // IsLicenseMachineAllowed.
        if (!IsLicenseMachineAllowed(
                license.MachineHash,
                license.Signature,
                machineHash))
        {
            return new LicenseActivationResult { Success = false, Message = "授权设备与当前电脑不匹配。" };
        }

        if (license.Plan != LicensePlan.Trial || license.ExpiresAtUtc > DateTime.UtcNow)
        {
            var trustedNow = DateTime.UtcNow;
            // A verified license refreshes the guard's trusted time using a freshly loaded guard
            // record.
            _guard.ConfirmTrustedTime(_guard.LoadOrCreate(trustedNow, TrialDays), trustedNow);
        }

        // The device fields are set as bound, with one device in use. A later sync or validation
        // can overwrite them with the server's values.
        var state = new LicenseState
        {
            LicenseId = license.LicenseId,
            CustomerId = license.CustomerId,
            Plan = license.Plan,
            ActivatedAtUtc = license.IssuedAtUtc,
            ExpiresAtUtc = license.ExpiresAtUtc,
            ActivationCodeHash = activationHash,
            ActivationCode = activationCode?.Trim() ?? string.Empty,
            IsTrial = license.Plan == LicensePlan.Trial,
            IsServerIssued = !license.IsOfflineAuthorization,
            IsOfflineAuthorization = license.IsOfflineAuthorization,
            OfflineAuthorizedUntilUtc = license.OfflineAuthorizedUntilUtc,
            MachineHash = license.MachineHash,
            MaxDevices = license.MaxDevices,
            Features = license.Features,
            Signature = license.Signature,
            SigningPublicKeyPem = signingPublicKeyPem ?? string.Empty,
            IsRevoked = license.IsRevoked,
            RevokedAtUtc = license.RevokedAtUtc,
            ServerStatus = "ACTIVE",
            DeviceAction = "NONE",
            DeviceBound = true,
            UsedDevices = 1,
            LastValidatedAtUtc = DateTime.UtcNow
        };

        // Because the state is marked server-issued or offline, NormalizeBeforeSave leaves it
        // unchanged. Save sends the LicenseId to the guard only when the license is revoked.
        Save(state);
        return new LicenseActivationResult { Success = true, Message = successMessage, State = state };
    }

    /// <summary>
    /// A missing, unreadable or malformed file returns null. Callers such as LoadOrCreateTrial then
    /// treat this as first run and rebuild the trial from the guard.
    /// </summary>
    private LicenseState? Load()
    {
        try
        {
            if (!File.Exists(LicensePath))
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(LicensePath));
            return state is null ? null : NormalizeLoadedState(state);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This runs on every Load. A server-issued or offline-authorized state is re-verified against its signature, the
    /// current machine and the guard's revoked-ID list. Any failure turns it into an inactive
    /// REVOKED state instead of being trusted.
    /// </summary>
    private LicenseState NormalizeLoadedState(LicenseState state)
    {
        // A state that has never been validated gets the current time and is written back. Save
        // does not call Load, so this cannot recurse.
        var now = DateTime.UtcNow;
        if (state.LastValidatedAtUtc == default)
        {
            state.LastValidatedAtUtc = now;
            Save(state);
        }

        var guard = _guard.LoadOrCreate(now, TrialDays);
        var currentMachineHash = MachineFingerprintService.GetMachineHash();

        if (state.IsServerIssued || state.IsOfflineAuthorization)
        {
            state.ClockRollbackDetected = guard.RollbackDetected;

            // 本地授权数据被改写后，签名、本机特征或吊销记录校验会失败。
            if (!_verifier.Verify(state)
                || !IsLicenseMachineAllowed(state, currentMachineHash)
                || guard.RevokedLicenseIds.Contains(state.LicenseId, StringComparer.OrdinalIgnoreCase))
            {
                // A failed signature, machine or revoked-list check gives a REVOKED state that
                // expires now, whatever expiry was stored.
                return MarkServerLicenseInactive(state, null, state.CustomerId, state.LicenseId, now, "REVOKED", now);
            }
            if (state.IsRevoked || state.ExpiresAtUtc <= now)
            {
                // The status stays REVOKED only when the state is revoked and its stored
                // ServerStatus already says REVOKED. Every other case, including a plain expiry,
                // becomes EXPIRED.
                var status = state.IsRevoked && string.Equals(state.ServerStatus, "REVOKED", StringComparison.OrdinalIgnoreCase)
                    ? "REVOKED"
                    : "EXPIRED";
                return MarkServerLicenseInactive(state, null, state.CustomerId, state.LicenseId, state.ExpiresAtUtc, status, now);
            }
            return state;
        }

        // 检测到系统时钟回拨时，试用视为已过期。
        if (guard.RollbackDetected)
        {
            return CreateExpiredTrialState(guard, now, currentMachineHash);
        }

        // Only the expiry is taken from the file. The owner, start time and machine come from the
        // guard and the current machine, so edits to those fields in the file are discarded.
        var normalized = new LicenseState
        {
            CustomerId = guard.TrialAccountId,
            Plan = LicensePlan.Trial,
            ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now),
            ExpiresAtUtc = MinUtc(state.ExpiresAtUtc, guard.TrialExpiresAtUtc),
            IsTrial = true,
            IsServerIssued = false,
            MachineHash = currentMachineHash,
            MaxDevices = 1
        };

        // Example: the file says day 30 and the guard says day 14, so the trial expires on day 14.
        // A missing expiry (MinValue) also falls back to the guard's.
        if (normalized.ExpiresAtUtc == DateTime.MinValue || normalized.ExpiresAtUtc > guard.TrialExpiresAtUtc)
        {
            normalized.ExpiresAtUtc = guard.TrialExpiresAtUtc;
        }

        return normalized;
    }

    /// <summary>
    /// This rewrites every local trial into the canonical trial shape before it is written to disk.
    /// Server-issued and offline-authorized states pass through unchanged.
    /// </summary>
    private static void NormalizeBeforeSave(
        LicenseState state,
        LicenseGuardRecord guard,
        DateTime now)
    {
        // 服务端授权与离线授权只经由验证后的授权路径写入，这里不做改动。
        if (state.IsServerIssued || state.IsOfflineAuthorization)
        {
            return;
        }

        state.Plan = LicensePlan.Trial;
        state.CustomerId = guard.TrialAccountId;
        state.ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now);
        // A detected rollback makes a saved local trial expire at the moment of saving.
        state.ExpiresAtUtc = guard.RollbackDetected
            ? now
            : MinUtc(state.ExpiresAtUtc, guard.TrialExpiresAtUtc);
        state.IsTrial = true;
        state.IsServerIssued = false;
        state.MachineHash = MachineFingerprintService.GetMachineHash();
        state.MaxDevices = 1;
        // Clearing features, signature and revocation means a local trial never keeps fields that
        // only a verified server license should carry.
        state.Features = Array.Empty<string>();
        state.Signature = string.Empty;
        state.IsRevoked = false;
        state.RevokedAtUtc = null;
    }

    private static bool IsLicenseMachineAllowed(
        LicenseState state,
        string currentMachineHash)
        => IsLicenseMachineAllowed(
            state.MachineHash,
            state.Signature,
            currentMachineHash);

    /// <summary>
    /// A license is accepted in three cases: its hash equals the full current fingerprint, or it
    /// equals the short binding built from the current short device part, or it is "UNBOUND" and
    /// the signature does not start with "SHORT:". Comparisons ignore case. For example, "UNBOUND"
    /// with an empty signature passes, but "UNBOUND" with a "SHORT:" signature does not.
    /// </summary>
    private static bool IsLicenseMachineAllowed(
        string machineHash,
        string? signature,
        string currentMachineHash)
    {
        if (string.Equals(
                machineHash,
                currentMachineHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var currentShortHash = MachineFingerprintService.BuildShortMachineBinding(
            MachineFingerprintService.GetCurrentShortDevicePart());
        if (string.Equals(
                machineHash,
                currentShortHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 历史账号级激活码没有设备指纹，也没有短指纹签名。仅保留这一项兼容；
        // 官方短码或旧版设备授权仍需与当前电脑匹配。
        return (string.IsNullOrWhiteSpace(signature) ||
                !signature.StartsWith("SHORT:", StringComparison.OrdinalIgnoreCase)) &&
               string.Equals(machineHash, "UNBOUND", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a trial owned by the guard's account that expires at the current time, so IsActive
    /// reports it as inactive.
    /// </summary>
    private static LicenseState CreateExpiredTrialState(
        LicenseGuardRecord guard,
        DateTime now,
        string currentMachineHash) => new()
    {
        CustomerId = guard.TrialAccountId,
        Plan = LicensePlan.Trial,
        ActivatedAtUtc = GetTrialActivatedAtUtc(guard, now),
        ExpiresAtUtc = now,
        IsTrial = true,
        IsServerIssued = false,
        MachineHash = currentMachineHash,
        MaxDevices = 1
    };

    /// <summary>
    /// Changes currentState in place and returns the same object, without saving it. The expiry is
    /// never later than now. Example: a server expiry a month ahead becomes now, while an expiry
    /// yesterday is kept. Without a server license, blank IDs keep their current values.
    /// </summary>
    private static LicenseState MarkServerLicenseInactive(
        LicenseState currentState,
        SignedLicense? serverLicense,
        string customerId,
        string licenseId,
        DateTime? expiresAtUtc,
        string status,
        DateTime now)
    {
        if (serverLicense is not null)
        {
            currentState.LicenseId = serverLicense.LicenseId;
            currentState.CustomerId = serverLicense.CustomerId;
            currentState.Plan = serverLicense.Plan;
            currentState.ActivatedAtUtc = serverLicense.IssuedAtUtc;
            currentState.ExpiresAtUtc = serverLicense.ExpiresAtUtc <= now
                ? serverLicense.ExpiresAtUtc
                : now;
            currentState.MachineHash = serverLicense.MachineHash;
            currentState.Signature = serverLicense.Signature;
            currentState.Features = serverLicense.Features;
        }
        else
        {
            currentState.CustomerId = string.IsNullOrWhiteSpace(customerId) ? currentState.CustomerId : customerId;
            currentState.LicenseId = string.IsNullOrWhiteSpace(licenseId) ? currentState.LicenseId : licenseId;
            currentState.ExpiresAtUtc = expiresAtUtc.HasValue && expiresAtUtc.Value <= now
                ? expiresAtUtc.Value
                : now;
        }

        // Setting IsServerIssued means every later Load runs this state through signature and
        // machine verification instead of trial normalization.
        currentState.IsServerIssued = true;
        currentState.IsRevoked = true;
        currentState.RevokedAtUtc = now;
        currentState.ServerStatus = status;
        // 失效状态不依赖设备解绑；后台恢复后需重新完整同步。
        currentState.DeviceAction = "NONE";
        currentState.DeviceBound = false;
        currentState.UsedDevices = 0;
        // Zeroing the import counts and device usage forces a full sync before they can be used
        // again. MaxDevices is kept at least 1.
        currentState.DailyImportLimit = 0;
        currentState.RemainingImportsToday = 0;
        currentState.MaxDevices = Math.Max(1, currentState.MaxDevices);
        return currentState;
    }

    /// <summary>
    /// Matches exact uppercase codes only. Callers pass either a normalized status or a code
    /// produced by ResolveValidationFailureStatus.
    /// </summary>
    private static bool IsExplicitInactiveServerStatus(string? status)
        => status is "EXPIRED" or "REVOKED" or "DISABLED" or "FROZEN" or "SUSPENDED";

    /// <summary>
    /// The keywords are checked in a fixed order and the first match wins. A message that contains
    /// both the expiry keyword and the not-bound keyword therefore maps to EXPIRED. A blank or
    /// unmatched message returns an empty string, which the caller treats as not conclusive.
    /// </summary>
    private static string ResolveValidationFailureStatus(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        if (message.Contains("过期", StringComparison.OrdinalIgnoreCase))
        {
            return "EXPIRED";
        }

        if (message.Contains("禁用", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("不存在", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("删除", StringComparison.OrdinalIgnoreCase))
        {
            return "REVOKED";
        }

        if (message.Contains("未绑定", StringComparison.OrdinalIgnoreCase))
        {
            return "BIND_REQUIRED";
        }

        if (message.Contains("不匹配", StringComparison.OrdinalIgnoreCase))
        {
            return "DEVICE_MISMATCH";
        }

        return string.Empty;
    }

    /// <summary>
    /// Falls back in order: the trial start, then the first-seen time, then the given time.
    /// DateTime.MinValue marks an unset value.
    /// </summary>
    private static DateTime GetTrialActivatedAtUtc(
        LicenseGuardRecord guard,
        DateTime fallbackUtc)
    {
        return guard.TrialActivatedAtUtc != DateTime.MinValue
            ? guard.TrialActivatedAtUtc
            : (guard.FirstSeenUtc != DateTime.MinValue ? guard.FirstSeenUtc : fallbackUtc);
    }

    /// <summary>
    /// DateTime.MinValue counts as unset, so the other value wins. Example: MinUtc(MinValue, day
    /// 14) gives day 14, and MinUtc(day 30, day 14) gives day 14.
    /// </summary>
    private static DateTime MinUtc(DateTime left, DateTime right)
    {
        if (left == DateTime.MinValue)
        {
            return right;
        }
        if (right == DateTime.MinValue)
        {
            return left;
        }

        return left <= right ? left : right;
    }

    /// <summary>
    /// Normalizing again is harmless because normalization is idempotent. The result is the SHA-256
    /// of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    private static string HashActivationCode(string activationCode)
    {
        var normalized = NormalizeActivationCode(activationCode);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Only edge whitespace and interior ASCII spaces are removed. Hyphens and other separators
    /// stay, and letters are uppercased in the invariant culture.
    /// </summary>
    private static string NormalizeActivationCode(string activationCode)
        => activationCode.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
}
