/*
 * Checks whether the Dokany runtime is installed and new enough. It looks for the dokan2 library
 * and driver in the system folder, the Dokan2 service key in the registry, and the library's file
 * version. GetStatus gathers these into a DokanyRuntimeStatus together with a control path, and
 * CanUseAcceleratedSecurityMode adds operating-system checks on top of it. Nothing is cached:
 * every call reads the file system and the registry again.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace evvoVel.Services
{
    /// <summary>
    /// 读取 Dokany 驱动运行包状态，并为虚拟文件系统选择安全挂载模式。
    /// </summary>
    public sealed class DokanyRuntimeService
    {
        /// <summary>
        /// Compatibility requires the dokan2.dll file version to be at least this value.
        /// </summary>
        private static readonly Version MinimumRuntimeVersion = new Version(2, 3, 1, 0);
        private const string DriverServiceRegistryPath = @"SYSTEM\CurrentControlSet\Services\Dokan2";

        public DokanyRuntimeStatus GetStatus()
        {
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string dllPath = Path.Combine(systemPath, "dokan2.dll");
            string driverPath = Path.Combine(systemPath, "drivers", "dokan2.sys");
            string? controlPath = FindDokanControlPath();

            // Installed requires all three: the dll, the driver file, and a registered service
            // whose ImagePath is not blank.
            bool isInstalled = File.Exists(dllPath)
                && File.Exists(driverPath)
                && IsDriverServiceRegistered();

            // version stays empty when the dll is missing or its version info cannot be read.
            // Empty fails TryParse, which marks the runtime incompatible.
            string version = string.Empty;
            if (File.Exists(dllPath))
            {
                try
                {
                    version = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).FileVersion ?? string.Empty;
                }
                catch
                {
                    // 版本信息损坏时，用户态兼容性检测仍能保持关闭状态。
                }
            }

            bool isCompatible = isInstalled
                && Version.TryParse(version, out Version? parsedVersion)
                && parsedVersion >= MinimumRuntimeVersion;

            return new DokanyRuntimeStatus(isInstalled, isCompatible, version, controlPath);
        }

        /// <summary>
        /// 仅在 Windows 10 及以上的 64 位系统且 Dokan 运行包兼容时返回 true。
        /// </summary>
        public bool CanUseAcceleratedSecurityMode()
        {
            DokanyRuntimeStatus status = GetStatus();
            return OperatingSystem.IsWindowsVersionAtLeast(10)
                && Environment.Is64BitOperatingSystem
                && status.IsCompatible;
        }

        private static string? FindDokanControlPath()
        {
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string systemDll = Path.Combine(systemPath, "dokan2.dll");
            string programFilesPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Dokan");

            if (Directory.Exists(programFilesPath))
            {
                // OrderBy on a bool puts false first, so matches outside an x86 folder are
                // preferred. Ties go to the path that sorts last when compared descending and
                // ignoring case.
                string? match = Directory.EnumerateFiles(programFilesPath, "dokanctl.exe", SearchOption.AllDirectories)
                    .OrderBy(path => path.Contains($"{Path.DirectorySeparatorChar}x86{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(match))
                {
                    return match;
                }
            }

            // Without a dokanctl.exe, the system dokan2.dll path is reported as the control path,
            // or null if that file is missing too.
            return File.Exists(systemDll) ? systemDll : null;
        }

        private static bool IsDriverServiceRegistered()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(DriverServiceRegistryPath);
                // A missing key and a blank ImagePath both count as unregistered, and so does any
                // exception, such as denied registry access.
                return key is not null && !string.IsNullOrWhiteSpace(key.GetValue("ImagePath")?.ToString());
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Dokany 运行包在用户态启动挂载之前报告检测就绪状态。
    /// </summary>
    public sealed record DokanyRuntimeStatus(
        bool IsInstalled,
        bool IsCompatible,
        string Version,
        string? ControlPath)
    {
        /// <summary>
        /// The text depends only on IsCompatible, so a runtime that is installed but too old gets
        /// the same text as a missing one.
        /// </summary>
        public string ModeText => IsCompatible ? "极速安全模式可用" : "安全组件需要修复";
    }
}
