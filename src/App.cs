using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows.Threading;
using evvoVel.Services;
using evvoVel.Views;

namespace evvoVel;

public class App : System.Windows.Application
{
    private const int SplashMinimumDurationMs = 350;
    private const string ProductName = "calneRel Virtual Set Manager";
    private const string SingleInstanceMutexName = @"Local\calneRelVirtualSetManager.SingleInstance";
    private const string SingleInstanceActivationEventName = @"Local\calneRelVirtualSetManager.Activate";
    private const string PostInstallArgument = "--post-install";
    private const string PostInstallDemotedArgument = "--post-install-demoted";
    private const string InstallerProcessArgument = "--installer-pid";
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _singleInstanceActivationEvent;
    private static EventWaitHandle? _singleInstanceActivationStopEvent;
    private static Task? _singleInstanceActivationTask;
    private static bool _preserveSecureMountHostOnExit;
    private static bool _exitingAsDuplicateInstance;
    private bool _contentLoaded;

    public static void PreserveSecureMountHostOnExit()
    {
        _preserveSecureMountHostOnExit = true;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        try
        {
            base.OnStartup(e);
            if (SecureMountHostService.IsHostMode(e.Args))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                _ = RunSecureMountHostAndShutdownAsync(e.Args);
                return;
            }
            if (TryRunUninstaller(e.Args))
            {
                SecureMountHostService.RequestStopAndWait(TimeSpan.FromSeconds(20));
                SecureMountHostService.UnregisterAutoStart();
                Shutdown();
                return;
            }
            if (TryHandlePostInstallStartup(e.Args))
            {
                Shutdown();
                return;
            }
            if (!TryAcquireSingleInstance(TimeSpan.FromSeconds(6)))
            {
                _exitingAsDuplicateInstance = true;
                Shutdown();
                return;
            }
            StartSingleInstanceActivationListener();

            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();
            ThemeManager.ApplyTheme(settings.DarkTheme);
            _ = ShowStartupAsync();
        }
        catch (Exception ex)
        {
            TryWriteUnhandledException(ex);
            ShowFatalError(ex);
            Shutdown(-1);
        }
    }

    private static async Task RunSecureMountHostAndShutdownAsync(string[] args)
    {
        var exitCode = await SecureMountHostService.RunAsync(args).ConfigureAwait(false);
        Current.Dispatcher.Invoke(() => Current.Shutdown(exitCode));
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        StopSingleInstanceActivationListener();

        // 保留安全挂载宿主时，退出只确保一个等待状态的宿主；
        // 卸载流程会显式停止宿主。
        if (_preserveSecureMountHostOnExit)
        {
            try { SecureMountHostService.EnsureStandbyHost(); } catch { }
        }
        else if (!_exitingAsDuplicateInstance)
        {
            try { SecureMountHostService.RequestStopAndWait(TimeSpan.FromMilliseconds(250)); } catch { }
            try { SecureMountHostService.UnregisterAutoStart(); } catch { }
            try { VirtualDriveVisibilityService.ClearStaleHiddenDrives(); } catch { }
        }
        try { OblevikMountRegistry.Shared.Dispose(); } catch { }
        try { _singleInstanceMutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }

    private static bool TryAcquireSingleInstance(TimeSpan waitTimeout)
    {
        _singleInstanceActivationEvent ??= new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            SingleInstanceActivationEventName);

        _singleInstanceMutex = new Mutex(
            true,
            SingleInstanceMutexName,
            out var ownsMutex);

        if (ownsMutex)
        {
            return true;
        }

        // Ask the already-running instance to show itself before waiting.
        try { _singleInstanceActivationEvent.Set(); } catch { }
        try
        {
            if (_singleInstanceMutex.WaitOne(waitTimeout))
            {
                return true;
            }
        }
        catch (AbandonedMutexException)
        {
            return true;
        }

        _singleInstanceMutex.Dispose();
        _singleInstanceMutex = null;
        return false;
    }

    private static void StartSingleInstanceActivationListener()
    {
        if (_singleInstanceActivationEvent is null
            || _singleInstanceActivationTask is not null && !_singleInstanceActivationTask.IsCompleted)
        {
            return;
        }

        _singleInstanceActivationStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        var activationEvent = _singleInstanceActivationEvent;
        var stopEvent = _singleInstanceActivationStopEvent;
        var dispatcher = Current.Dispatcher;
        _singleInstanceActivationTask = Task.Run(() =>
        {
            var waitHandles = new WaitHandle[] { activationEvent, stopEvent };
            while (WaitHandle.WaitAny(waitHandles) == 0)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Current.MainWindow is MainWindow primaryWindow)
                    {
                        primaryWindow.RestoreAndActivateFromSecondaryLaunch();
                    }
                }), DispatcherPriority.Send);
            }
        });
    }

    private static void StopSingleInstanceActivationListener()
    {
        try { _singleInstanceActivationStopEvent?.Set(); } catch { }

        try
        {
            _singleInstanceActivationTask?.Wait(TimeSpan.FromMilliseconds(500));
        }
        catch { }

        _singleInstanceActivationTask = null;
        _singleInstanceActivationStopEvent?.Dispose();
        _singleInstanceActivationStopEvent = null;
        _singleInstanceActivationEvent?.Dispose();
        _singleInstanceActivationEvent = null;
    }

    private static bool TryRunUninstaller(string[] args)
    {
        var currentExecutable = Path.GetFileName(Environment.ProcessPath ?? string.Empty);
        var requested = string.Equals(currentExecutable, "uninstall.exe", StringComparison.OrdinalIgnoreCase)
            || args.Any(arg => string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase));
        if (!requested)
            return false;

        if (!IsCurrentProcessElevated())
        {
            try
            {
                var executable = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(executable))
                    throw new InvalidOperationException("Current executable path was not found.");

                // Preserve the same executable used for this direct uninstall request.
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "--uninstall",
                    Verb = "runas",
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "卸载需要管理员权限，请允许 UAC 提示后继续。\n\n" + ex.Message,
                    ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            return true; // UAC refusal must also terminate this helper.
        }

        var installRoot = AppContext.BaseDirectory;
        var confirmation = System.Windows.MessageBox.Show(
            "确定要卸载 calneRel Virtual Set Manager 吗？\n\n安装目录下的 SceneTemplates 场景库、用户自建分类和场景文件将完整保留。",
            ProductName,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirmation != System.Windows.MessageBoxResult.Yes)
            return true;

        try
        {
            SecureMountHostService.RequestStopAndWait(TimeSpan.FromSeconds(20));
            StopOwnedApplicationProcesses(installRoot);
            var uninstallerPid = Environment.ProcessId;
            var uninstallSource = BuildUninstallCommand(installRoot, uninstallerPid);
            var encodedCommand = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(uninstallSource));
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encodedCommand,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            System.Windows.MessageBox.Show(
                "卸载已开始。程序文件将在后台删除，SceneTemplates 场景库和用户场景将继续保留。",
                ProductName,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("卸载失败：" + ex.Message,
                ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        return true;
    }

    private static void StopOwnedApplicationProcesses(string installRoot)
    {
        var executable = Path.Combine(installRoot, "calneRel Virtual Set Manager.exe");
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            try
            {
                if (process.Id == Environment.ProcessId)
                    continue;

                string? processPath = null;
                try { processPath = process.MainModule?.FileName; }
                catch { }

                if (!string.Equals(processPath, executable, StringComparison.OrdinalIgnoreCase))
                    continue;

                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            }
            catch { }
            finally { process.Dispose(); }
        }
    }

    private static bool IsCurrentProcessElevated()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private static bool TryHandlePostInstallStartup(string[] args)
    {
        if (!args.Any(argument => string.Equals(argument, PostInstallArgument, StringComparison.OrdinalIgnoreCase)))
            return false;

        var installerProcessId = ReadProcessIdArgument(args, InstallerProcessArgument);
        WritePostInstallStartupLog($"进入安装后启动流程；Elevated={IsCurrentProcessElevated()}；InstallerPid={installerProcessId}");

        if (IsCurrentProcessElevated())
        {
            var alreadyDemoted = args.Any(argument =>
                string.Equals(argument, PostInstallDemotedArgument, StringComparison.OrdinalIgnoreCase));
            var processId = 0;

            if (!alreadyDemoted)
            {
                var demotedArgs = args.Append(PostInstallDemotedArgument).Select(QuoteCommandLineArgument);
                if (DesktopUserProcessLauncher.TryStart(
                    Environment.ProcessPath ?? string.Empty,
                    string.Join(" ", demotedArgs),
                    AppContext.BaseDirectory,
                    out processId))
                {
                    WritePostInstallStartupLog("已使用 Explorer 用户令牌重新启动客户端。");
                    return true;
                }
            }

            // 不能取得普通用户令牌时，当前管理员客户端继续启动。
            WaitForInstallerExit(installerProcessId);
            WritePostInstallStartupLog(alreadyDemoted
                ? "客户端仍处于管理员权限，当前进程继续启动并恢复安全虚拟盘。"
                : $"Explorer 用户令牌启动失败（Win32={processId}），当前进程继续启动并恢复安全虚拟盘。");
        }
        else
        {
            WaitForInstallerExit(installerProcessId);
            WritePostInstallStartupLog("安装器已经退出，客户端开始恢复安全虚拟盘。");
        }
        return false;
    }

    private static int ReadProcessIdArgument(string[] args, string argumentName)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], argumentName, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out var processId)
                && processId > 0)
            {
                return processId;
            }
        }

        return 0;
    }

    private static void WaitForInstallerExit(int installerProcessId)
    {
        if (installerProcessId <= 0 || installerProcessId == Environment.ProcessId)
            return;

        try
        {
            using var installer = Process.GetProcessById(installerProcessId);
            installer.WaitForExit(15_000);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }

        // Give the installer a short moment to finish.
        Thread.Sleep(300);
    }

    private static string QuoteCommandLineArgument(string argument)
    {
        if (!argument.Contains(' ') && !argument.Contains('"'))
            return argument;

        return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    private static void WritePostInstallStartupLog(string message)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logs = Path.Combine(localAppData, "evvoVel", "Logs");
            Directory.CreateDirectory(logs);
            File.AppendAllText(
                Path.Combine(logs, "post-install-startup.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} PID={Environment.ProcessId} {message}{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch { }
    }

    private static string BuildUninstallCommand(string installRoot, int uninstallerPid)
    {
        var desktopShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "calneRel Virtual Set Manager.lnk");
        var startMenuDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", ProductName);
        var startMenuShortcut = Path.Combine(startMenuDirectory, "calneRel Virtual Set Manager.lnk");
        var uninstallShortcut = Path.Combine(startMenuDirectory, "Uninstall calneRel Virtual Set Manager.lnk");
        var executable = Path.Combine(installRoot, "calneRel Virtual Set Manager.exe");
        var sceneTemplates = Path.Combine(installRoot, "SceneTemplates");

        return string.Join(Environment.NewLine, new[]
        {
            "$ErrorActionPreference = 'SilentlyContinue'",
            "$nativeSource = @'",
            "using System;",
            "using System.Runtime.InteropServices;",
            "public static class NativeMethods",
            "{",
            "    [DllImport(\"kernel32.dll\", SetLastError = true, CharSet = CharSet.Unicode)]",
            "    public static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);",
            "}",
            "'@",
            "try { Add-Type -TypeDefinition $nativeSource -ErrorAction Stop } catch { }",
            "function Remove-WithRetry([string]$Path) {",
            "  if (-not (Test-Path -LiteralPath $Path)) { return $true }",
            "  for ($i = 1; $i -le 30; $i++) {",
            "    try { Remove-Item -LiteralPath $Path -Recurse -Force -ErrorAction Stop } catch { Start-Sleep -Milliseconds ([Math]::Min(3000, 250 * $i)) }",
            "    if (-not (Test-Path -LiteralPath $Path)) { return $true }",
            "  }",
            "  return $false",
            "}",
            "function Register-DeleteOnReboot([string]$Path) {",
            "  if (-not (Test-Path -LiteralPath $Path)) { return }",
            "  $items = @(Get-ChildItem -LiteralPath $Path -Recurse -Force | Sort-Object FullName -Descending)",
            "  foreach ($item in $items) { try { [NativeMethods]::MoveFileEx($item.FullName, $null, 4) | Out-Null } catch { } }",
            "  try { [NativeMethods]::MoveFileEx($Path, $null, 4) | Out-Null } catch { }",
            "}",
            $"for ($i = 0; $i -lt 120; $i++) {{ if (-not (Get-Process -Id {uninstallerPid} -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 500 }}",
            "$ownedProcesses = @(Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object { $_.Name -ieq " + PsQuote("calneRel Virtual Set Manager.exe") + " -and $_.ExecutablePath -ieq " + PsQuote(executable) + " } | Select-Object -ExpandProperty ProcessId)",
            "foreach ($processId in $ownedProcesses) { try { Stop-Process -Id $processId -Force -ErrorAction Stop } catch { & taskkill.exe /F /T /PID $processId | Out-Null } }",
            "Start-Sleep -Milliseconds 1200",
            "Remove-Item -LiteralPath " + PsQuote(desktopShortcut) + " -Force",
            "Remove-Item -LiteralPath " + PsQuote(startMenuShortcut) + " -Force",
            "Remove-Item -LiteralPath " + PsQuote(uninstallShortcut) + " -Force",
            "Remove-Item -LiteralPath 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\calneRel Virtual Set Manager' -Recurse -Force",
            "Remove-ItemProperty -LiteralPath 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -Name 'calneRel Virtual Set Manager Secure Mount Host' -Force",
            "Remove-Item -LiteralPath 'HKCU:\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\calneRel Virtual Set Manager' -Recurse -Force",
            "Remove-Item -LiteralPath 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\calneRel Virtual Set Manager' -Recurse -Force",
            "Remove-Item -LiteralPath 'HKLM:\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\calneRel Virtual Set Manager' -Recurse -Force",
            // Preserve user scene content. Never use a recursive install-directory delete.
            "if (Test-Path -LiteralPath " + PsQuote(installRoot) + ") {",
            "  $installItems = @(Get-ChildItem -LiteralPath " + PsQuote(installRoot) + " -Force | Where-Object { $_.Name -ne 'SceneTemplates' })",
            "  foreach ($item in $installItems) {",
            "    $deleteOk = Remove-WithRetry $item.FullName",
            "    if (-not $deleteOk) { Register-DeleteOnReboot $item.FullName }",
            "  }",
            "}",
            "if ((Test-Path -LiteralPath " + PsQuote(installRoot) + ") -and -not (Test-Path -LiteralPath " + PsQuote(sceneTemplates) + ")) {",
            "  if (-not (Get-ChildItem -LiteralPath " + PsQuote(installRoot) + " -Force)) { Remove-Item -LiteralPath " + PsQuote(installRoot) + " -Force }",
            "}",
            "if (Test-Path -LiteralPath " + PsQuote(startMenuDirectory) + ") {",
            "  if (-not (Get-ChildItem -LiteralPath " + PsQuote(startMenuDirectory) + " -Force)) { Remove-Item -LiteralPath " + PsQuote(startMenuDirectory) + " -Force }",
            "}"
        });
    }

    private static string PsQuote(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    private static async Task ShowStartupAsync()
    {
        SplashWindow? splash = null;
        var startupStopwatch = Stopwatch.StartNew();
        Task<bool>? trialSync = null;
        try
        {
            Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // Wait until the splash has been presented before starting the slower work.
            splash = new SplashWindow();
            var splashRendered = WaitForContentRenderedAsync(splash);
            splash.Show();
            await splashRendered;

            var updateCheckTask = TryGetMandatoryStartupUpdateAsync();
            trialSync = LicenseService.TrySyncTrialDaysFromServerAsync("https://api.vendor.example/");
            var mandatoryUpdate = await updateCheckTask;
            if (mandatoryUpdate is not null)
            {
                splash.Topmost = false;
                splash.Close();
                splash = null;

                try
                {
                    SoftwareUpdateWindow.Show(owner: null, mandatoryUpdate);
                }
                catch (Exception ex)
                {
                    TryWriteUnhandledException(ex);
                    System.Windows.MessageBox.Show(
                        "更新界面加载失败，请前往官网 www.vendor.example 手动下载最新版本。",
                        ProductName,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }

                Current.Shutdown(0);
                return;
            }

            await trialSync;

            // The first start asks for a nickname and contact before the main window; leaving it exits.
            var settingsService = new AppSettingsService();
            var settings = settingsService.Load();
            if (!settings.FirstRunSetupCompleted)
            {
                splash.Topmost = false;
                if (new FirstRunLoginWindow(settingsService, settings).ShowDialog() != true)
                {
                    splash.Close();
                    Current.Shutdown(0);
                    return;
                }
            }

            var mainWindow = new MainWindow
            {
                // Do not activate the main window until it has been presented.
                ShowActivated = false,
                StopStartupSecureMountHostAsync = () => Task.Run(() =>
                    SecureMountHostService.RequestStopAndWait(TimeSpan.FromSeconds(2)))
            };
            Current.MainWindow = mainWindow;

            var remainingSplash = SplashMinimumDurationMs - (int)startupStopwatch.ElapsedMilliseconds;
            if (remainingSplash > 0)
            {
                await Task.Delay(remainingSplash);
            }

            var mainRendered = WaitForContentRenderedAsync(mainWindow);
            mainWindow.Show();
            await mainRendered;
            await Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            if (splash is not null)
            {
                splash.Topmost = false;
                splash.Close();
                splash = null;
            }
            mainWindow.ShowActivated = true;
            mainWindow.Activate();
            Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            trialSync = null;
            mainWindow = null;
        }
        catch (Exception ex)
        {
            splash?.Close();
            TryWriteUnhandledException(ex);
            ShowFatalError(ex);
            Current?.Shutdown(-1);
        }
    }

    private static Task WaitForContentRenderedAsync(System.Windows.Window window)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler? renderedHandler = null;
        renderedHandler = (_, _) =>
        {
            window.ContentRendered -= renderedHandler;
            completion.TrySetResult(true);
        };

        window.ContentRendered += renderedHandler;
        return completion.Task;
    }

    private static async Task<Models.SoftwareUpdateCheckResult?> TryGetMandatoryStartupUpdateAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var updateService = new SoftwareUpdateService("https://www.vendor.example/updates/windows/latest.json", null);
            var result = await updateService.CheckAsync(timeout.Token);
            return result is not null && result.IsMandatory
                ? result
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        TryWriteUnhandledException(e.Exception);
        System.Windows.MessageBox.Show(
            "当前操作未能完成：" + e.Exception.Message + "\n\n请重试该操作，程序将继续运行。",
            ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            TryWriteUnhandledException(ex);
            ShowFatalError(ex);
        }
    }

    private static void TryWriteUnhandledException(Exception exception)
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logs = Path.Combine(localAppData, "evvoVel", "Logs");
            Directory.CreateDirectory(logs);
            var path = Path.Combine(logs, $"unhandled-{DateTime.Now:yyyyMMdd-HHmmssfff}.log");
            File.WriteAllText(path, exception.ToString(), System.Text.Encoding.UTF8);
        }
        catch { }
    }

    private static void ShowFatalError(Exception ex)
    {
        System.Windows.MessageBox.Show(
            $"程序启动失败：{ex.Message}\n\n{ex.GetType().Name}\n\n请尝试使用 Visual Studio 或 dotnet run 启动，并确认已安装 .NET 8 桌面运行时。",
            ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "9.0.18.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Uri resourceLocator = new Uri("/calneRel Virtual Set Manager;V3.0.0.23;component/app.xaml", UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocator);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "9.0.18.0")]
    [STAThread]
    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
