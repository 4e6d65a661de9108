/*
 * Drives a separate host program over HTTP: every query reads the whole XML state document, and
 * every function call counts a 2xx status as success. Imports run inside RunAsync, which turns a
 * host that does not answer into a failure result. An added input is found by comparing input keys
 * from before AddInput with keys polled afterwards. A switch is confirmed by comparing the state's
 * preview or active number with the input's number. Virtual sets first pass a replaceable folder
 * step, and a kept window handle lets imports bring the host forward.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using evvoVel.Models;
using JunctionResult = evvoVel.Services.CalneRelVirtualSetJunctionService.JunctionOperationResult;

namespace evvoVel.Services;

/// <summary>
/// Drives a running calneRel through its Web Controller HTTP API at BaseUrl.
/// GET BaseUrl returns the state document (version, videoFormat, inputs, preview, active);
/// GET BaseUrl?Function=Name&amp;Input=key&amp;Value=text runs one function and answers 2xx when done.
/// </summary>
public sealed class CalneRelApiService : IVMixApiService, IDisposable
{
    /// <summary>
    /// The host loads an added input in the background, so the state is read again, for up to
    /// about 5 seconds, until the new input is listed.
    /// </summary>
    private static readonly TimeSpan NewInputPollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// 20 attempts at 250 ms give 5 seconds of delays, plus the time each state request takes;
    /// WarmUpImportUiAsync reuses the same interval.
    /// </summary>
    private const int NewInputPollAttempts = 20;

    private readonly Action<string, string> _log;
    /// <summary>
    /// Each state read or function call gives up after 10 seconds; RunAsync treats the resulting
    /// TaskCanceledException as a host that does not answer, as long as the caller's token was not
    /// cancelled.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly CalneRelVirtualSetJunctionService? _junctionService;
    /// <summary>
    /// Assigned once in the constructor: either the real junction step or the step passed in.
    /// </summary>
    private readonly Func<VirtualSet, CancellationToken, Task<JunctionResult>> _prepareVirtualSetFolder;

    /// <summary>The host's main window, kept by the warm-up so an import can bring it forward at once.</summary>
    private nint _hostWindow;

    public CalneRelApiService(Action<string, string> log, string baseUrl)
        : this(log, baseUrl, null)
    {
    }

    /// <summary>
    /// prepareVirtualSetFolder stands in for the VirtualSets junction step where no junction can be
    /// made (tests off Windows).
    /// </summary>
    internal CalneRelApiService(Action<string, string> log, string baseUrl, Func<VirtualSet, CancellationToken, Task<JunctionResult>>? prepareVirtualSetFolder)
    {
        _log = log;
        BaseUrl = baseUrl;
        // With no step passed in, the junction service is created and the instance method is used.
        // With a step passed in, _junctionService stays null, so Dispose skips it and
        // PrepareVirtualSetFolderAsync is never reached.
        if (prepareVirtualSetFolder is null)
        {
            _junctionService = new CalneRelVirtualSetJunctionService(log);
            prepareVirtualSetFolder = PrepareVirtualSetFolderAsync;
        }

        _prepareVirtualSetFolder = prepareVirtualSetFolder;
    }

    public string BaseUrl { get; }

    public bool IsProcessRunning()
    {
        // Only the count is kept; each process object is disposed at once.
        var processes = CalnerelProcessAccessPolicy.TrustedProcessNames.SelectMany(Process.GetProcessesByName).ToList();
        processes.ForEach(process => process.Dispose());
        return processes.Count > 0;
    }

    public async Task<bool> IsApiAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure counts as unavailable: a refused connection, a timeout, a non-2xx
            // status, bad XML, or even a cancelled token, which returns false here instead of
            // throwing.
            await GetStateAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Waits until the running host shows its main window and keeps its handle. False when the host
    /// is not running (or off Windows), so a later status check tries again.
    /// </summary>
    public async Task<bool> WarmUpImportUiAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Polls every 250 ms while a host process exists. It ends with false if the process exits
        // first, and with an exception if the token is cancelled.
        while (IsProcessRunning())
        {
            var window = FindHostWindow();
            if (window != 0)
            {
                _hostWindow = window;
                return true;
            }

            await Task.Delay(NewInputPollInterval, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Brings the host's window to the foreground (restoring it when minimised), so the host can
    /// finish an import that needs its window.
    /// </summary>
    public Task<bool> ActivateImportWindowAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(false);
        }

        // The kept handle is reused only while Windows still reports it as a window; otherwise the
        // processes are searched again and the new handle is kept.
        var window = _hostWindow != 0 && IsWindow(_hostWindow) ? _hostWindow : FindHostWindow();
        if (window == 0)
        {
            return Task.FromResult(false);
        }

        _hostWindow = window;
        // A minimised window is restored before it is brought forward.
        if (IsIconic(window))
        {
            ShowWindow(window, SwRestore);
        }

        // The result is SetForegroundWindow's answer, which Windows may refuse, so false does not
        // by itself mean the host is gone.
        return Task.FromResult(SetForegroundWindow(window));
    }

    /// <summary>
    /// Called from the virtual drive's read callback, so the request is sent without waiting.
    /// </summary>
    public void RegisterProtectedVirtualSet(string configPath)
    {
        // The task is discarded; the async method catches and logs every exception itself, so none
        // goes unobserved.
        _ = RegisterProtectedVirtualSetAsync(configPath);
    }

    private async Task RegisterProtectedVirtualSetAsync(string configPath)
    {
        try
        {
            // Sent with no input, the config path as Value and no token, so no caller can cut it
            // short; a non-2xx answer is only logged by CallFunctionAsync.
            await CallFunctionAsync("RegisterVirtualSet", null, configPath, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log("WARN", $"向 calneRel 登记受保护场景失败：{ex.Message}");
        }
    }

    public async Task<string?> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        // Casting a missing element gives null, and NullIfBlank also turns whitespace into null
        // and trims any other text.
        return NullIfBlank((string?)state.Element("version"));
    }

    public async Task<string?> GetVideoFormatAsync(CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        return NullIfBlank((string?)state.Element("videoFormat"));
    }

    /// <summary>
    /// Reads the format from the host's own settings file (%AppData%\calneRel\settings.xml), without
    /// the API; null when there is none or it cannot be read.
    /// </summary>
    public Task<string?> GetConfiguredVideoFormatAsync(CancellationToken cancellationToken = default)
    {
        var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "calneRel", "settings.xml");
        if (!File.Exists(settingsPath))
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            // Takes the first videoFormat element at any depth of the file.
            var format = XDocument.Load(settingsPath).Descendants("videoFormat").FirstOrDefault()?.Value;
            return Task.FromResult(NullIfBlank(format));
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return Task.FromResult<string?>(null);
        }
    }

    public async Task<IReadOnlyList<CalneRelInputInfo>> GetInputsAsync(CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        // A state without an inputs element gives an empty list. A missing key becomes an empty
        // string, a missing number becomes 0, and a missing title attribute falls back to the
        // element's text.
        return state.Element("inputs")?.Elements("input")
            .Select(input => new CalneRelInputInfo
            {
                Key = (string?)input.Attribute("key") ?? string.Empty,
                Number = (int?)input.Attribute("number") ?? 0,
                Title = (string?)input.Attribute("title") ?? input.Value
            })
            .ToList() ?? [];
    }

    public async Task<CalneRelInputInfo?> FindExistingVirtualSetAsync(VirtualSet virtualSet, CancellationToken cancellationToken = default)
    {
        var inputs = await GetInputsAsync(cancellationToken).ConfigureAwait(false);
        // Matched by title regardless of case; if several inputs share the set's name, the first
        // one listed wins.
        return inputs.FirstOrDefault(input => string.Equals(input.Title, virtualSet.Name, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<bool> RenameInputAsync(string inputRef, string name, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only connection errors are caught here; a timeout or a cancellation still reaches
            // the caller.
            return await CallFunctionAsync("SetInputName", inputRef, name, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            _log("WARN", $"calneRel 重命名输入失败：{ex.Message}");
            return false;
        }
    }

    public Task<CalneRelImportResult> ImportVirtualSetToPreviewAsync(VirtualSet virtualSet, bool forceNew = false, CancellationToken cancellationToken = default)
    {
        return ImportVirtualSetAsync(virtualSet, CalneRelImportTarget.Preview, forceNew, cancellationToken);
    }

    public Task<CalneRelImportResult> ImportVirtualSetToProgramAsync(VirtualSet virtualSet, bool forceNew = false, CancellationToken cancellationToken = default)
    {
        return ImportVirtualSetAsync(virtualSet, CalneRelImportTarget.Program, forceNew, cancellationToken);
    }

    public Task<CalneRelImportResult> SwitchExistingVirtualSetToPreviewAsync(VirtualSet virtualSet, CancellationToken cancellationToken = default)
    {
        return RunAsync(async () =>
        {
            var existing = await FindExistingVirtualSetAsync(virtualSet, cancellationToken).ConfigureAwait(false);
            // A set that is not loaded fails at once, without a switch request.
            return existing is null
                ? Failure(CalneRelImportStatus.InputNotFound, $"calneRel 中没有已加载的场景：{virtualSet.Name}")
                : await ShowInTargetAsync(existing, CalneRelImportTarget.Preview, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    public Task<CalneRelImportResult> ImportVideoAsync(string filePath, string? inputName = null, CancellationToken cancellationToken = default)
    {
        return ImportFileAsync("Video", "视频", filePath, inputName, cancellationToken);
    }

    public Task<CalneRelImportResult> ImportImageAsync(string filePath, string? inputName = null, CancellationToken cancellationToken = default)
    {
        return ImportFileAsync("Image", "图片", filePath, inputName, cancellationToken);
    }

    /// <summary>
    /// Reuses an input with the set's title unless forceNew; otherwise links the set into
    /// VirtualSets, adds it, has the host save its visible panels and shows it in the target row.
    /// </summary>
    private Task<CalneRelImportResult> ImportVirtualSetAsync(VirtualSet virtualSet, CalneRelImportTarget target, bool forceNew, CancellationToken cancellationToken)
    {
        return RunAsync(async () =>
        {
            // An input already titled like the set is shown again instead of being added a second
            // time, unless forceNew is set.
            if (!forceNew && await FindExistingVirtualSetAsync(virtualSet, cancellationToken).ConfigureAwait(false) is { } existing)
            {
                return await ShowInTargetAsync(existing, target, cancellationToken).ConfigureAwait(false);
            }

            var folder = await _prepareVirtualSetFolder(virtualSet, cancellationToken).ConfigureAwait(false);
            if (!folder.Success)
            {
                // A result without a status of its own is reported as JunctionFailed.
                return Failure(folder.FailureStatus ?? CalneRelImportStatus.JunctionFailed, folder.Message);
            }

            // JunctionPath is taken as present whenever the folder step reports success.
            var (input, failure) = await AddInputAsync("VirtualSet", folder.JunctionPath!, cancellationToken).ConfigureAwait(false);
            if (input is null)
            {
                return failure!;
            }

            // When the host does not confirm the job, its window is brought forward instead.
            if (!await CallFunctionAsync("SaveVisiblePanels", input.Key, null, cancellationToken).ConfigureAwait(false)
                && !await ActivateImportWindowAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reached only when both the SaveVisiblePanels call and the window activation
                // fail; if either succeeds, the import goes on to show the input.
                return Failure(CalneRelImportStatus.UiAutomationFailed, $"calneRel 未确认 SaveVisiblePanels，窗口转移也失败：{input.Title}");
            }

            return await ShowInTargetAsync(input, target, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    private Task<CalneRelImportResult> ImportFileAsync(string inputType, string typeText, string filePath, string? inputName, CancellationToken cancellationToken)
    {
        return RunAsync(async () =>
        {
            var (input, failure) = await AddInputAsync(inputType, filePath, cancellationToken).ConfigureAwait(false);
            if (input is null)
            {
                return failure!;
            }

            // The rename is tried only when a name was given and differs from the host's title. If
            // the rename fails, the host's title is kept and the import still succeeds.
            if (inputName is not null && input.Title != inputName
                && await CallFunctionAsync("SetInputName", input.Key, inputName, cancellationToken).ConfigureAwait(false))
            {
                input.Title = inputName;
            }

            return Succeeded(input, $"已导入{typeText}：{input.Title}");
        }, cancellationToken);
    }

    /// <summary>
    /// Sends AddInput with Value "Type|path" and returns the input that was not listed before it.
    /// </summary>
    private async Task<(CalneRelInputInfo? Input, CalneRelImportResult? Failure)> AddInputAsync(string inputType, string path, CancellationToken cancellationToken)
    {
        // New inputs are recognised by key rather than title, so a file already loaded under the
        // same name is still told apart.
        var before = (await GetInputsAsync(cancellationToken).ConfigureAwait(false)).Select(input => input.Key).ToHashSet();
        // Value joins type and path with '|', for example "Image|" followed by the file path.
        if (!await CallFunctionAsync("AddInput", null, $"{inputType}|{path}", cancellationToken).ConfigureAwait(false))
        {
            return (null, Failure(CalneRelImportStatus.AddInputFailed, $"calneRel 添加输入失败：{path}"));
        }

        for (var attempt = 0; attempt < NewInputPollAttempts; attempt++)
        {
            // LastOrDefault takes the last-listed new key if more than one input appeared
            // meanwhile.
            var added = (await GetInputsAsync(cancellationToken).ConfigureAwait(false)).LastOrDefault(input => !before.Contains(input.Key));
            if (added is not null)
            {
                return (added, null);
            }

            await Task.Delay(NewInputPollInterval, cancellationToken).ConfigureAwait(false);
        }

        // Reached after all 20 polls fail to show a new key.
        return (null, Failure(CalneRelImportStatus.InputNotFound, $"calneRel 中未找到新添加的输入：{path}"));
    }

    /// <summary>
    /// Puts the input in Preview (PreviewInput) or Program (ActiveInput), then confirms it from the
    /// state's preview or active number.
    /// </summary>
    private async Task<CalneRelImportResult> ShowInTargetAsync(CalneRelInputInfo input, CalneRelImportTarget target, CancellationToken cancellationToken)
    {
        var isProgram = target == CalneRelImportTarget.Program;
        if (!await CallFunctionAsync(isProgram ? "ActiveInput" : "PreviewInput", input.Key, null, cancellationToken).ConfigureAwait(false))
        {
            // A failed ActiveInput reports InputNotFound, while a failed PreviewInput reports
            // PreviewFailed.
            return Failure(isProgram ? CalneRelImportStatus.InputNotFound : CalneRelImportStatus.PreviewFailed, $"calneRel 无法把输入切换到 {target}：{input.Title}");
        }

        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        // Compared as invariant-culture text: input number 3 is confirmed only when the element
        // reads exactly "3". A missing element gives null and fails.
        if ((string?)state.Element(isProgram ? "active" : "preview") != input.Number.ToString(CultureInfo.InvariantCulture))
        {
            return Failure(CalneRelImportStatus.InputNotFound, $"未能在 calneRel 的 {target} 中确认输入：{input.Title}");
        }

        return Succeeded(input, $"已导入到 {target}：{input.Title}");
    }

    /// <summary>
    /// A host that does not answer gives CalneRelNotRunning, or WebControllerUnavailable while its
    /// process runs.
    /// </summary>
    private async Task<CalneRelImportResult> RunAsync(Func<Task<CalneRelImportResult>> import, CancellationToken cancellationToken)
    {
        try
        {
            // XmlException from a malformed state is not among the exceptions caught below, so it
            // reaches the caller.
            return await import().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Caught here are connection errors and timeouts, a timeout being a
            // TaskCanceledException while the caller's token is not cancelled; a real cancellation
            // propagates.
            _log("WARN", $"calneRel API 无响应：{ex.Message}");
            // Whether a host process exists picks the status: running but silent versus not
            // running.
            return IsProcessRunning()
                ? Failure(CalneRelImportStatus.WebControllerUnavailable, "calneRel 正在运行，但 Web Controller 没有响应，请确认已启用 Web Controller（端口 8088）。")
                : Failure(CalneRelImportStatus.CalneRelNotRunning, "calneRel 未运行，请先启动 calneRel。");
        }
    }

    /// <summary>
    /// A set already inside the VirtualSets folder is added from there; any other gets a junction.
    /// </summary>
    private Task<JunctionResult> PrepareVirtualSetFolderAsync(VirtualSet virtualSet, CancellationToken cancellationToken)
    {
        // Trailing separators are trimmed first; otherwise "D:\VirtualSets\Studio\" would yield
        // "D:\VirtualSets\Studio" as its parent instead of "D:\VirtualSets".
        var parent = Path.GetDirectoryName(virtualSet.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Compared regardless of case; a null root always leads to the junction step.
        if (_junctionService!.VirtualSetsRoot is { } root && string.Equals(parent, root, StringComparison.OrdinalIgnoreCase))
        {
            // The set's own folder path is used as is, with no junction.
            return Task.FromResult(JunctionResult.Ok(virtualSet.FolderPath));
        }

        return _junctionService.EnsureJunctionAsync(virtualSet, cancellationToken);
    }

    private async Task<XElement> GetStateAsync(CancellationToken cancellationToken)
    {
        // EnsureSuccessStatusCode throws HttpRequestException on a non-2xx answer, which RunAsync
        // turns into a failure result.
        using var response = await _httpClient.GetAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Root!;
    }

    private async Task<bool> CallFunctionAsync(string function, string? input, string? value, CancellationToken cancellationToken)
    {
        // The function name goes in unescaped, while input and value are escaped; for example
        // "Video|a b" becomes "Video%7Ca%20b".
        var url = $"{BaseUrl}?Function={function}";
        if (input is not null)
        {
            url += "&Input=" + Uri.EscapeDataString(input);
        }

        if (value is not null)
        {
            url += "&Value=" + Uri.EscapeDataString(value);
        }

        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A non-2xx answer is logged with its code and returned as false instead of thrown;
            // connection errors and timeouts still throw.
            _log("WARN", $"calneRel API {function} 返回 {(int)response.StatusCode}");
        }

        return response.IsSuccessStatusCode;
    }

    private static CalneRelImportResult Succeeded(CalneRelInputInfo input, string message)
    {
        return new CalneRelImportResult { Status = CalneRelImportStatus.Success, Message = message, InputKey = input.Key, InputTitle = input.Title };
    }

    private static CalneRelImportResult Failure(CalneRelImportStatus status, string message)
    {
        return new CalneRelImportResult { Status = status, Message = message };
    }

    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static nint FindHostWindow()
    {
        var processes = CalnerelProcessAccessPolicy.TrustedProcessNames.SelectMany(Process.GetProcessesByName).ToList();
        try
        {
            // The first process with a nonzero main window handle wins; 0 means no window was
            // found.
            return processes.Select(process => process.MainWindowHandle).FirstOrDefault(window => window != 0);
        }
        finally
        {
            // Runs in finally, so process handles are released even if reading a window handle
            // throws.
            processes.ForEach(process => process.Dispose());
        }
    }

    public void Dispose()
    {
        // Null when a replacement folder step was passed in.
        _junctionService?.Dispose();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Passed to ShowWindow only when the window is minimised.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// These user32 calls check the kept handle, detect minimising, restore the window and bring it
    /// to the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
