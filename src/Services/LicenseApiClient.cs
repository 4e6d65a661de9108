/*
 * Wraps each licensing, device, premium, cloud-scene and security endpoint in one async method
 * that builds a fresh HttpClient through CreateClient, sends one request and disposes both client
 * and response before returning. Responses go through one of two readers: ReadResultAsync parses
 * the body first and looks at the status only when the body is unusable, while ReadAsync rejects
 * any non-2xx status before parsing. Both rely on EnsureSuccessAsync, which turns a failed status
 * into an HttpRequestException carrying the server's message and status code.
 * DownloadCloudSceneAsync streams its body to disk, resumes a partial file and reports progress
 * per chunk.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using evvoVel.Models;
using WelriRix.SceneAccess;

namespace evvoVel.Services;

/// <summary>
/// 授权、权益、设备与云端场景接口的 HTTP 客户端。与 AccountService 相同：地址补齐结尾的 "/"，
/// 超时 15 秒，有账号令牌时发送 "Authorization: Bearer"，请求与响应均为 JSON（属性名 camelCase，
/// 读取时忽略大小写，枚举收发名称、也接受数字）。
/// </summary>
public sealed class LicenseApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<LicenseActivateApiResponse> ActivateAsync(
        string serverUrl,
        string accountToken,
        string activationCode,
        string machineHash,
        string appVersion)
    {
        using var client = CreateClient(serverUrl, accountToken);
        // The anonymous object is sent as {"activationCode":…,"machineHash":…,"appVersion":…};
        // field names come from the variable names, so renaming a parameter here or in the other
        // calls changes what the server receives.
        using var response = await client.PostAsJsonAsync("api/licenses/activate", new { activationCode, machineHash, appVersion }, JsonOptions);
        // ReadResultAsync hands back a refusal body instead of throwing; default is passed because
        // this method takes no cancellation token.
        return await ReadResultAsync<LicenseActivateApiResponse>(response, default);
    }

    /// <summary>服务器的签名公钥（PEM），验证授权与场景访问票据。</summary>
    public async Task<string> GetSigningPublicKeyAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        // No account token: the public key is fetched without authorization.
        using var client = CreateClient(serverUrl);
        using var response = await client.GetAsync("api/licenses/public-key", cancellationToken);
        var key = await ReadAsync<SigningKeyPayload>(response, cancellationToken);
        // A 2xx answer without a key throws InvalidDataException, not HttpRequestException, so
        // callers catching only the latter will not see it.
        return string.IsNullOrWhiteSpace(key.PublicKeyPem)
            ? throw new InvalidDataException("授权服务器未返回签名公钥。")
            : key.PublicKeyPem;
    }

    public async Task<LicenseOrderResponse> CreateOrderAsync(
        string serverUrl,
        LicensePlan plan,
        string customerId,
        string machineHash,
        string appVersion,
        string accountToken)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync("api/licenses/orders", new { plan, customerId, machineHash, appVersion }, JsonOptions);
        // ReadAsync throws on any non-2xx status before the body is parsed.
        return await ReadAsync<LicenseOrderResponse>(response, default);
    }

    /// <summary>订单以创建时返回的订单访问令牌（Bearer）查询，不用账号令牌。</summary>
    public async Task<LicenseOrderResponse> GetOrderAsync(string serverUrl, string orderId, string accessToken, CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accessToken);
        // EscapeDataString keeps the id one path segment: an id "a/b" is sent as "a%2Fb".
        using var response = await client.GetAsync("api/licenses/orders/" + Uri.EscapeDataString(orderId), ct);
        return await ReadAsync<LicenseOrderResponse>(response, ct);
    }

    public async Task<LicenseValidateApiResponse> ValidateAsync(string serverUrl, string licenseId, string machineHash, string appVersion)
    {
        using var client = CreateClient(serverUrl);
        using var response = await client.PostAsJsonAsync("api/licenses/validate", new { licenseId, machineHash, appVersion }, JsonOptions);
        // Validation sends no account token; the licence id and machine hash identify the request.
        return await ReadResultAsync<LicenseValidateApiResponse>(response, default);
    }

    public async Task<LicenseEntitlementApiResponse> CheckEntitlementsAsync(
        string serverUrl,
        string accountToken,
        string machineHash,
        string appVersion,
        CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync("api/licenses/entitlements", new { machineHash, appVersion }, JsonOptions, ct);
        return await ReadResultAsync<LicenseEntitlementApiResponse>(response, ct);
    }

    public async Task<LicenseEntitlementUsageResponse?> RecordEntitlementUsageAsync(
        string serverUrl,
        string accountToken,
        string action,
        string idempotencyKey,
        CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync("api/licenses/entitlements/usage", new { action, idempotencyKey }, JsonOptions, ct);
        // ReadAsync, so a non-2xx status throws even when its body would parse.
        return await ReadAsync<LicenseEntitlementUsageResponse>(response, ct);
    }

    public async Task<LicenseDeviceListResponse> GetDevicesAsync(
        string serverUrl,
        string accountToken,
        string licenseId,
        string machineHash,
        CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accountToken);
        // Both values are escaped, the licence id as a path segment and the machine hash as a
        // query value.
        using var response = await client.GetAsync(
            $"api/licenses/{Uri.EscapeDataString(licenseId)}/devices?machineHash={Uri.EscapeDataString(machineHash)}", ct);
        return await ReadResultAsync<LicenseDeviceListResponse>(response, ct);
    }

    public async Task<LicenseDeviceOperationResponse> UnbindDeviceAsync(
        string serverUrl,
        string accountToken,
        string licenseId,
        string machineHash,
        string bindingId,
        CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accountToken);
        // The binding id goes in the path and the machine hash in the JSON body.
        using var response = await client.PostAsJsonAsync(
            $"api/licenses/{Uri.EscapeDataString(licenseId)}/devices/{Uri.EscapeDataString(bindingId)}/unbind",
            new { machineHash },
            JsonOptions,
            ct);
        return await ReadResultAsync<LicenseDeviceOperationResponse>(response, ct);
    }

    public async Task<LicenseDeviceBindingResult> BindDeviceAsync(
        string serverUrl,
        string accountToken,
        string machineHash,
        string deviceName,
        string clientName,
        CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync("api/licenses/devices/bind", new { machineHash, deviceName, clientName }, JsonOptions, ct);
        return await ReadResultAsync<LicenseDeviceBindingResult>(response, ct);
    }

    public async Task<IReadOnlyList<CloudSceneInfo>> GetCloudScenesAsync(string serverUrl, string appVersion, CancellationToken ct = default)
    {
        using var client = CreateClient(serverUrl);
        // Scene listing is requested without a token, filtered by the escaped app version.
        using var response = await client.GetAsync("api/cloud-scenes?appVersion=" + Uri.EscapeDataString(appVersion), ct);
        return await ReadAsync<List<CloudSceneInfo>>(response, ct);
    }

    /// <summary>
    /// 下载到 destinationPath。已有的部分文件用 "Range: bytes=N-" 续传：206 时追加，200（服务器不支持
    /// 续传）时从头覆盖，416 表示部分文件已是完整长度。文件哈希由调用方校验。
    /// </summary>
    public async Task DownloadCloudSceneAsync(
        string serverUrl,
        string accountToken,
        string sceneId,
        string destinationPath,
        IProgress<CloudSceneDownloadProgress> progress)
    {
        using var client = CreateClient(serverUrl, accountToken);
        // The 15-second limit from CreateClient is lifted so a long download is not cancelled by
        // it.
        client.Timeout = Timeout.InfiniteTimeSpan;
        // A partial file decides the resume point: 4000 bytes on disk produce the header "Range:
        // bytes=4000-".
        var existingLength = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/cloud-scenes/" + Uri.EscapeDataString(sceneId) + "/download");
        if (existingLength > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        }

        // ResponseHeadersRead lets the body be streamed to disk instead of being buffered in
        // memory first.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // 416 is taken as "already complete" only when a partial file exists; with no file it
        // falls through to EnsureSuccessAsync and throws.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingLength > 0)
        {
            progress.Report(new CloudSceneDownloadProgress { DownloadedBytes = existingLength, TotalBytes = existingLength });
            return;
        }

        await EnsureSuccessAsync(response, default);
        // For 206 with "Content-Range: bytes 4000-9999/10000" the total is 10000; without a range
        // length it is 4000 plus Content-Length. For 200 it is Content-Length alone, and stays
        // null when the server sends none.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        var downloaded = resumed ? existingLength : 0L;
        var totalBytes = resumed
            ? response.Content.Headers.ContentRange?.Length ?? existingLength + response.Content.Headers.ContentLength
            : response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync();
        // Append keeps the resumed bytes; Create truncates the file so a 200 answer does not leave
        // stale bytes after the new ones.
        await using var target = new FileStream(destinationPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        var started = Stopwatch.GetTimestamp();
        // Only bytes from this request count toward speed: resuming at 4000 and receiving 2000 in
        // 0.5 s reports 4000 B/s, not 12000.
        var receivedThisTime = 0L;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            downloaded += read;
            receivedThisTime += read;
            // The zero-seconds guard avoids dividing by zero on the first chunk.
            var seconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
            progress.Report(new CloudSceneDownloadProgress
            {
                DownloadedBytes = downloaded,
                TotalBytes = totalBytes,
                BytesPerSecond = seconds > 0 ? receivedThisTime / seconds : 0
            });
        }
    }

    public async Task<PremiumEntitlements> GetPremiumEntitlementsAsync(string serverUrl, string accountToken)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.GetAsync("api/premium/entitlements");
        return await ReadAsync<PremiumEntitlements>(response, default);
    }

    public async Task<PremiumSelectionResult> SelectPremiumSceneAsync(string serverUrl, string accountToken, string? sceneId)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync("api/premium/selections", new { sceneId }, JsonOptions);
        return await ReadResultAsync<PremiumSelectionResult>(response, default);
    }

    /// <summary>本机的场景访问票据；票据绑定机器哈希，所以请求里带上它。</summary>
    public async Task<SignedSceneAccessTicket?> GetSceneAccessAsync(string serverUrl, string accountToken, string? offlineLicenseId)
    {
        using var client = CreateClient(serverUrl, accountToken);
        // The machine hash is computed here rather than taken from the caller, so the ticket
        // always matches this machine.
        using var response = await client.PostAsJsonAsync(
            "api/scene-access/ticket",
            new { machineHash = MachineFingerprintService.GetMachineHash(), offlineLicenseId },
            JsonOptions);
        return await ReadAsync<SignedSceneAccessTicket>(response, default);
    }

    public async Task<LicenseEntitlementApiResponse?> SendClientHeartbeatAsync(
        string serverUrl,
        string accountToken,
        string machineHash,
        string appVersion,
        string clientInstanceId,
        string? offlineLicenseId)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync(
            "api/clients/heartbeat",
            new { machineHash, appVersion, clientInstanceId, offlineLicenseId },
            JsonOptions);
        return await ReadAsync<LicenseEntitlementApiResponse>(response, default);
    }

    internal async Task ReportProtectedDriveSecurityEventsAsync(
        string serverUrl,
        string accountToken,
        string machineHash,
        string appVersion,
        IReadOnlyList<ProtectedDriveSecurityEvent> events)
    {
        using var client = CreateClient(serverUrl, accountToken);
        using var response = await client.PostAsJsonAsync(
            "api/security/protected-drive-events",
            new { machineHash, appVersion, events },
            JsonOptions);
        // Only the status is checked; a successful body is ignored.
        await EnsureSuccessAsync(response, default);
    }

    /// <summary>服务器在正文中说明拒绝原因（success=false、message），所以无论状态码都先读正文。</summary>
    private static async Task<T> ReadResultAsync<T>(HttpResponseMessage response, CancellationToken ct)
        where T : class
    {
        try
        {
            // The body is read regardless of status; a JSON null fails the pattern, and non-JSON
            // such as an HTML error page is swallowed as JsonException. These calls use the
            // default completion option, so the content is buffered and EnsureSuccessAsync can
            // read it again.
            if (await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct) is { } result)
            {
                return result;
            }
        }
        catch (JsonException)
        {
        }

        // Reached only when the body was unusable: a non-2xx status throws with the server's
        // message, and a 2xx status throws the generic invalid-data error.
        await EnsureSuccessAsync(response, ct);
        throw new HttpRequestException("授权服务器返回的数据无效。");
    }

    /// <summary>非 2xx 或无法读取的正文（如 HTML、null）都抛出调用方处理的 HttpRequestException。</summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
        where T : class
    {
        // Checking the status first means an error body that happens to parse as T is never
        // returned as a result.
        await EnsureSuccessAsync(response, ct);
        return await ReadResultAsync<T>(response, ct);
    }

    /// <summary>非 2xx 时抛出 HttpRequestException，消息取服务器正文的 message，没有则为状态码。</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? message = null;
        try
        {
            // Any failure to read a message is ignored so the status-code message is used instead.
            message = (await response.Content.ReadFromJsonAsync<ApiMessage>(JsonOptions, ct))?.Message;
        }
        catch
        {
        }

        // The status code is attached so callers can tell, for example, 401 from 500.
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(message) ? $"授权服务器暂不可用（HTTP {(int)response.StatusCode}）。" : message.Trim(),
            null,
            response.StatusCode);
    }

    private static HttpClient CreateClient(string serverUrl, string? token = null)
    {
        var trimmed = serverUrl.Trim();
        var client = new HttpClient
        {
            BaseAddress = new Uri(trimmed.EndsWith('/') ? trimmed : trimmed + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        if (!string.IsNullOrWhiteSpace(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }

    /// <summary>
    /// Reads the {"message":…} field of an error body, matched case-insensitively by the Web
    /// defaults.
    /// </summary>
    private sealed record ApiMessage(string? Message);

    /// <summary>
    /// Reads the {"publicKeyPem":…} field of the public key answer.
    /// </summary>
    private sealed record SigningKeyPayload(string? PublicKeyPem);
}
