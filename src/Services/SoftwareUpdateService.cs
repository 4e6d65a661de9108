/*
 * Checks a remote JSON manifest for a newer Windows installer, downloads that installer into the
 * per-user local application data folder, and starts it elevated. CheckAsync and
 * DownloadInstallerAsync both pass the manifest through ValidateManifest before using it.
 * DownloadInstallerAsync first tries a direct connection, then retries through the default proxy,
 * and only moves the temporary file to its final name once size and SHA-256 match. The download
 * itself uses four parallel Range requests when a probe shows the server supports them, and a
 * single stream otherwise.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>清单解析、SHA-256 校验与静默安装器启动。检查/下载均为自发起请求，映射数据不参与上传。</summary>
public sealed class SoftwareUpdateService
{
    /// <summary>
    /// Default manifest address; the constructor can replace it, for example in tests.
    /// </summary>
    public const string ManifestUrl = "https://www.vsm-updates.example/updates/windows/latest.json";
    /// <summary>
    /// ValidateManifest compares the download URL host against this list, ignoring case, so a
    /// manifest cannot point the download at any other host.
    /// </summary>
    private static readonly string[] AllowedDownloadHosts =
    {
        "www.vsm-updates.example",
        "download.vsm-updates.example",
        "cdn.vsm-updates.example"
    };
    /// <summary>
    /// The manifest's product and platform fields must equal these values exactly (ordinal,
    /// case-sensitive), or validation throws.
    /// </summary>
    private const string ExpectedProduct = "calneRel Virtual Set Manager";
    private const string ExpectedPlatform = "windows-x64";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Address fetched by CheckAsync; the download URL comes from the manifest, not from here.
    /// </summary>
    private readonly string _manifestUrl;
    /// <summary>
    /// Supplies the installed version for comparison; defaults to the assembly version through
    /// GetCurrentVersion.
    /// </summary>
    private readonly Func<Version> _currentVersionProvider;
    /// <summary>
    /// Number of parallel Range requests; DownloadSegmentedAsync splits the file into exactly this
    /// many byte ranges.
    /// </summary>
    private const int SegmentCount = 4;
    // 一个分段在该时长内没有任何进度即判定断流/超时停滞
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Both parameters are optional, so normal callers use the built-in URL and the assembly
    /// version.
    /// </summary>
    public SoftwareUpdateService(string manifestUrl = ManifestUrl, Func<Version>? currentVersionProvider = null)
    {
        _manifestUrl = manifestUrl;
        _currentVersionProvider = currentVersionProvider ?? GetCurrentVersion;
    }

    /// <summary>检查服务器更新（不会下载安装包）。无更新时返回空。</summary>
    public async Task<SoftwareUpdateCheckResult?> CheckAsync(CancellationToken cancellationToken = default)
    {
        // When this flag is set, the check returns "no update" without making any network request.
        if (RuntimeEnvironment.IsCustomerR5Build)
        {
            return null;
        }

        // The short 8-second timeout applies only to the manifest request; installer downloads use
        // separate clients with stall-based cancellation instead.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Reading headers only lets the body stream straight into the JSON deserializer without
        // buffering it first.
        using var response = await client.GetAsync(_manifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<SoftwareUpdateManifest>(stream, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("更新清单内容为空。");
        // Throws InvalidDataException on any bad field, so an invalid manifest surfaces as an
        // exception, never as a null result.
        var (latestVersion, minimumVersion) = ValidateManifest(manifest);
        var currentVersion = _currentVersionProvider();
        // An equal version also counts as up to date, so a null result means "no newer version".
        if (latestVersion <= currentVersion)
        {
            return null;
        }

        // The update is forced when the manifest says so or the current version is below the
        // minimum; e.g. current 1.2, minimum 1.5 gives a forced update even when Mandatory is
        // false.
        return new SoftwareUpdateCheckResult(manifest, currentVersion, latestVersion, minimumVersion,
            manifest.Mandatory || currentVersion < minimumVersion);
    }

    /// <summary>下载安装包：服务器支持 HTTP Range 且长度与清单一致时使用 4 个并行分段连接逐段写盘，
    /// 否则使用单连接；直连失败时回退系统代理重试，完成后校验大小与 SHA-256。</summary>
    public async Task<string> DownloadInstallerAsync(
        SoftwareUpdateManifest manifest,
        IProgress<SoftwareUpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The manifest is checked again because it is supplied by the caller; this rejects a
        // disallowed host or malformed hash before any file or network work. Its Version string
        // also becomes a folder name.
        ValidateManifest(manifest);
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvoVel", "Updates", manifest.Version);
        Directory.CreateDirectory(directory);
        // The installer keeps the file name from the last segment of the URL path, placed under a
        // per-version folder.
        var fileName = Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath);
        var installerPath = Path.Combine(directory, fileName);
        var temporaryPath = installerPath + ".download";
        // A file already at the final path that matches the manifest size and hash is reused, and
        // progress is reported as 100%.
        if (await IsInstallerValidAsync(installerPath, manifest, cancellationToken))
        {
            progress?.Report(new SoftwareUpdateDownloadProgress(manifest.Size, manifest.Size));
            return installerPath;
        }

        // 删除崩溃或中断遗留的临时文件，直连与回退阶段开始写入前都会先清理残留。
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        try
        {
            try
            {
                // First attempt: direct connection, with the system proxy bypassed.
                await DownloadCoreAsync(manifest, temporaryPath, progress, cancellationToken, useProxy: false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets caller cancellation propagate without a retry; stall timeouts
                // come from internal token sources, so they do trigger the proxy fallback.
                TryLogFallback(ex);
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }

                // The retry through the proxy is the last attempt; any exception from it reaches
                // the outer catch.
                await DownloadCoreAsync(manifest, temporaryPath, progress, cancellationToken, useProxy: true);
            }
            // Checks both paths (segmented or single) for exact size and SHA-256, because neither
            // checks content itself.
            if (!await IsInstallerValidAsync(temporaryPath, manifest, cancellationToken))
            {
                throw new InvalidDataException("更新安装包校验失败，请重新下载。");
            }

            // In this method the final name is written only after verification passes, which keeps
            // a partial file from being mistaken for a finished installer on a later call.
            File.Move(temporaryPath, installerPath, overwrite: true);
            return installerPath;
        }
        catch
        {
            // Runs on every failure, including cancellation and a failed verification, so no
            // partial temporary file is left behind; the original exception is then rethrown.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            throw;
        }
    }

    /// <summary>
    /// Appends one timestamped line per fallback to update-download.log; any I/O error is
    /// swallowed.
    /// </summary>
    private static void TryLogFallback(Exception exception)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evvoVel", "Logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "update-download.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 直连下载失败，回退系统代理重试：{exception.Message}{Environment.NewLine}");
        }
        catch
        {
            // 日志写入失败绝不影响回退重试主流程
        }
    }

    /// <summary>
    /// Probes the server once per attempt, so the direct and proxy attempts may choose different
    /// strategies.
    /// </summary>
    private static async Task DownloadCoreAsync(SoftwareUpdateManifest manifest, string temporaryPath,
        IProgress<SoftwareUpdateDownloadProgress>? progress, CancellationToken cancellationToken, bool useProxy)
    {
        var (rangeSupported, rangeContentLength) = await ProbeRangeSupportAsync(manifest.DownloadUrl, useProxy, cancellationToken);
        // Segmented mode needs the total length reported by the server to equal the manifest size;
        // otherwise the byte ranges would not cover the expected file.
        if (rangeSupported && rangeContentLength == manifest.Size)
        {
            await DownloadSegmentedAsync(manifest, temporaryPath, progress, cancellationToken, useProxy);
        }
        else
        {
            await DownloadSingleStreamAsync(manifest, temporaryPath, progress, cancellationToken, useProxy);
        }
    }

    /// <summary>
    /// Without a timeout argument the client timeout is infinite, because the download loops
    /// enforce their own stall timeout through cancellation tokens.
    /// </summary>
    private static HttpClient CreateUpdateClient(bool useProxy, TimeSpan? timeout = null)
    {
        // useProxy=false 时经 SocketsHttpHandler.UseProxy=false 显式绕过系统代理直连；
        // 回退路径 useProxy=true 不干预代理，沿用框架默认行为。
        if (useProxy)
        {
            return new HttpClient { Timeout = timeout ?? Timeout.InfiniteTimeSpan };
        }

        return new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        {
            Timeout = timeout ?? Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>能力探测：发 Range: bytes=0-0 请求并仅取响应头，返回服务器是否支持 Range 及总长度；
    /// 任何异常或不支持 Range 都返回 (false, 0)。</summary>
    private static async Task<(bool RangeSupported, long RangeContentLength)> ProbeRangeSupportAsync(
        string downloadUrl, bool useProxy, CancellationToken cancellationToken)
    {
        try
        {
            // The probe has its own 15-second overall timeout, so a server that does not respond
            // cannot block the download from choosing a path.
            using var client = CreateUpdateClient(useProxy, TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            request.Headers.Range = new RangeHeaderValue(0, 0);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 200 response means the server ignored the Range header and would send the whole
            // file.
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                return (false, 0);
            }

            // The total length is the value after the slash in Content-Range (for example "bytes
            // 0-0/1048576"); an unknown total becomes 0 and counts as unsupported.
            var contentLength = response.Content.Headers.ContentRange?.Length ?? 0;
            return (contentLength > 0, contentLength);
        }
        catch
        {
            return (false, 0);
        }
    }

    private static async Task DownloadSegmentedAsync(SoftwareUpdateManifest manifest, string temporaryPath,
        IProgress<SoftwareUpdateDownloadProgress>? progress, CancellationToken cancellationToken, bool useProxy)
    {
        // segmentSize 向下取整后临时文件须显式 SetLength 预分配总大小；
        // 尾段截断至 manifest.Size-1 防止越过文件末尾。
        var segmentSize = manifest.Size / SegmentCount;
        // Example with Size 10: segmentSize is 2, which gives ranges 0-1, 2-3, 4-5 and 6-9,
        // because the last range absorbs the remainder.
        var boundaries = new (long Start, long End)[SegmentCount];
        for (int index = 0; index < SegmentCount; index++)
        {
            var start = index * segmentSize;
            var end = index == SegmentCount - 1 ? manifest.Size - 1 : start + segmentSize - 1;
            boundaries[index] = (start, end);
        }

        // CreateNew throws if the file already exists, which is why the caller deletes any
        // leftover temporary file before each attempt.
        await using (var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.RandomAccess))
        {
            // The file is sized up front so each segment can seek to its offset and write there,
            // in any order.
            file.SetLength(manifest.Size);
        }

        long downloadedBytes = 0;
        var progressLock = new object();
        var lastReportUtc = DateTime.MinValue;
        // Throttles reports to one per 200 ms across all segments; the lock guards only the
        // timestamp, and Report is called outside it.
        void ReportProgress()
        {
            lock (progressLock)
            {
                var nowUtc = DateTime.UtcNow;
                if ((nowUtc - lastReportUtc).TotalMilliseconds < 200)
                {
                    return;
                }

                lastReportUtc = nowUtc;
            }

            // Interlocked.Read gives a consistent 64-bit snapshot while other segments are adding
            // to the counter.
            progress?.Report(new SoftwareUpdateDownloadProgress(Interlocked.Read(ref downloadedBytes), manifest.Size));
        }

        var tasks = new Task[SegmentCount];
        for (int index = 0; index < SegmentCount; index++)
        {
            var (start, end) = boundaries[index];
            // Each segment uses its own client, request and file handle, so segments share only
            // the byte counter and the throttle state.
            tasks[index] = Task.Run(async () =>
            {
                // Each segment has its own stall timer linked to the caller's token; a stall
                // cancels only this segment.
                using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                stallCts.CancelAfter(StallTimeout);
                using var client = CreateUpdateClient(useProxy);
                using var request = new HttpRequestMessage(HttpMethod.Get, manifest.DownloadUrl);
                request.Headers.Range = new RangeHeaderValue(start, end);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(stallCts.Token);
                // FileShare.Write allows the four handles to stay open together; they write
                // disjoint byte ranges.
                await using var segmentFile = new FileStream(temporaryPath, FileMode.Open, FileAccess.Write, FileShare.Write,
                    256 * 1024, FileOptions.Asynchronous | FileOptions.RandomAccess);
                segmentFile.Seek(start, SeekOrigin.Begin);
                var buffer = new byte[256 * 1024];
                var offset = start;
                while (true)
                {
                    var bytesRead = await input.ReadAsync(buffer, stallCts.Token);
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    await segmentFile.WriteAsync(buffer.AsMemory(0, bytesRead), stallCts.Token);
                    offset += bytesRead;
                    Interlocked.Add(ref downloadedBytes, bytesRead);
                    // 每收到数据即重置停滞计时；超过 StallTimeout 无进度则取消本段
                    stallCts.CancelAfter(StallTimeout);
                    ReportProgress();
                }

                // 读取可能返回 0 而本段实际未满：校验完成偏移与段末尾是否一致，
                // 不一致即抛出断流异常由上层回退
                if (offset - 1 != end)
                {
                    throw new InvalidDataException("更新分段下载不完整，请重试。");
                }
            }, cancellationToken);
        }

        // WhenAll waits for every segment and then rethrows; a failing segment does not cancel the
        // others.
        await Task.WhenAll(tasks);
    }

    private static async Task DownloadSingleStreamAsync(SoftwareUpdateManifest manifest, string temporaryPath,
        IProgress<SoftwareUpdateDownloadProgress>? progress, CancellationToken cancellationToken, bool useProxy)
    {
        // A single timer covers connect, headers and body; it is restarted after every chunk
        // received.
        using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stallCts.CancelAfter(StallTimeout);
        using var client = CreateUpdateClient(useProxy);
        using var response = await client.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(stallCts.Token);
        // CreateNew here too depends on the caller having removed any stale temporary file.
        await using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        long downloadedBytes = 0;
        while (true)
        {
            var bytesRead = await input.ReadAsync(buffer, stallCts.Token);
            if (bytesRead == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, bytesRead), stallCts.Token);
            downloadedBytes += bytesRead;
            // 每收到数据即重置停滞计时；超过 StallTimeout 无进度视为断流
            stallCts.CancelAfter(StallTimeout);
            // Unlike the segmented path, progress is reported after every chunk without
            // throttling.
            progress?.Report(new SoftwareUpdateDownloadProgress(downloadedBytes, manifest.Size));
        }

        // The flush uses the caller's token rather than the stall token, so the stall timer cannot
        // cancel it.
        await output.FlushAsync(cancellationToken);
        output.Close();
    }

    /// <summary>启动静默安装器并让安装器自行关闭当前应用，避免安装文件占用冲突。</summary>
    public static void LaunchInstaller(string installerPath)
    {
        // Throws FileNotFoundException up front instead of letting the process start fail.
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("更新安装包不存在。", installerPath);
        }

        // Verb "runas" asks Windows for elevation and takes effect only with UseShellExecute set
        // to true.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
            Verb = "runas",
            ArgumentList = { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS" }
        });
    }

    /// <summary>
    /// The cheap size check runs first, so a file with the wrong length is never hashed.
    /// </summary>
    private static async Task<bool> IsInstallerValidAsync(string path, SoftwareUpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size)
        {
            return false;
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString returns uppercase text, so the comparison ignores case to accept a
        // lowercase hash in the manifest.
        return string.Equals(Convert.ToHexString(hash), manifest.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the fields in order and throws on the first bad one; when all pass it also normalizes
    /// ReleaseNotes on the manifest object itself.
    /// </summary>
    public static (Version LatestVersion, Version MinimumVersion) ValidateManifest(SoftwareUpdateManifest manifest)
    {
        if (!string.Equals(manifest.Product, ExpectedProduct, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新清单的产品标识无效。");
        }
        if (!string.Equals(manifest.Platform, ExpectedPlatform, StringComparison.Ordinal))
        {
            throw new InvalidDataException("更新清单的平台标识无效。");
        }
        if (!Version.TryParse(manifest.Version, out var latestVersion))
        {
            throw new InvalidDataException("更新清单的版本号无效。");
        }
        if (!Version.TryParse(manifest.MinimumSupportedVersion, out var minimumVersion))
        {
            throw new InvalidDataException("更新清单的最低支持版本无效。");
        }
        // A minimum version equal to the latest version is allowed.
        if (minimumVersion > latestVersion)
        {
            throw new InvalidDataException("更新清单的最低支持版本不能高于最新版本。");
        }
        // The URL must be absolute and HTTPS, on an allowed host, with a path ending in ".exe"
        // (any case).
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps
            || !AllowedDownloadHosts.Contains(downloadUri.Host, StringComparer.OrdinalIgnoreCase)
            || !downloadUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新清单的下载地址无效。");
        }
        // Requires exactly 64 hex characters, the length of a SHA-256 hash in hex.
        if (manifest.Sha256.Length != 64 || manifest.Sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("更新清单的 SHA-256 无效。");
        }
        if (manifest.Size <= 0)
        {
            throw new InvalidDataException("更新清单的安装包大小无效。");
        }

        // Null becomes an empty list; blank entries are dropped and the rest trimmed, e.g. [" a ",
        // "", " "] becomes ["a"].
        manifest.ReleaseNotes ??= new List<string>();
        manifest.ReleaseNotes = manifest.ReleaseNotes
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Select(note => note.Trim())
            .ToList();
        return (latestVersion, minimumVersion);
    }

    private static Version GetCurrentVersion()
    {
        return typeof(SoftwareUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
    }
}

/// <summary>
/// Progress snapshot handed to IProgress callbacks by both download paths.
/// </summary>
public sealed record SoftwareUpdateDownloadProgress(long DownloadedBytes, long TotalBytes)
{
    /// <summary>
    /// Example: 50 of 200 bytes gives 25; the value is clamped to 0–100, and is 0 when the total is
    /// unknown.
    /// </summary>
    public double Percentage => TotalBytes > 0 ? Math.Clamp(DownloadedBytes * 100.0 / TotalBytes, 0, 100) : 0;
}
