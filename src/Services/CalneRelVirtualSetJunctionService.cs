/*
 * Makes a calneRel virtual set visible inside the installed VirtualSets folder through a directory
 * junction that points at the set's own folder, so the content stays where it is.
 * EnsureJunctionAsync takes a semaphore and runs EnsureJunctionCoreAsync, which validates the
 * source, root, elevation and name, then removes a different previously active junction. It then
 * reuses a matching junction or creates one with cmd mklink and polls until it resolves. One
 * active path is tracked, and Dispose removes it if it is still a reparse point. Failures return
 * JunctionOperationResult values, while cancellation and a failed post-creation check throw.
 */
using System.Diagnostics;
using System.IO;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// 通过 Windows 文件系统 Junction 将虚拟集源目录映射到 calneRel VirtualSets 目录。
/// 真实素材保持原地，不复制、不移动。
/// </summary>
public sealed class CalneRelVirtualSetJunctionService : IDisposable
{
    /// <summary>
    /// Makes EnsureJunctionAsync run one call at a time, so the check-and-replace of
    /// _activeJunctionPath cannot interleave between two callers.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly Action<string, string>? _logger;

    /// <summary>
    /// Junction this instance last created or reused; only one is tracked, and ensuring another set
    /// replaces it instead of adding to it.
    /// </summary>
    private string? _activeJunctionPath;

    public CalneRelVirtualSetJunctionService(Action<string, string>? logger = null)
    {
        _logger = logger;
        // Resolved once here, so a calneRel installed after construction is not seen by this
        // instance.
        VirtualSetsRoot = CalneRelVirtualSetsLocator.GetInstalledVirtualSetsRoot();
    }

    public string? VirtualSetsRoot { get; }

    public async Task<JunctionOperationResult> EnsureJunctionAsync(VirtualSet virtualSet, CancellationToken cancellationToken = default)
    {
        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await EnsureJunctionCoreAsync(virtualSet, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<JunctionOperationResult> EnsureJunctionCoreAsync(VirtualSet virtualSet, CancellationToken cancellationToken)
    {
        // The checks from here through the name check make no change on disk, so a call rejected
        // by them leaves the file system as it was.
        if (string.IsNullOrWhiteSpace(virtualSet.FolderPath) || !Directory.Exists(virtualSet.FolderPath))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"虚拟集源目录不存在：{virtualSet.FolderPath}");
        }

        if (!CalneRelVirtualSetsLocator.IsVirtualSetFolder(virtualSet.FolderPath))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"目录不是有效的虚拟集：{virtualSet.FolderPath}");
        }

        if (string.IsNullOrWhiteSpace(VirtualSetsRoot) || !Directory.Exists(VirtualSetsRoot))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, "未找到 calneRel 的 VirtualSets 目录，请确认 calneRel 已正确安装。");
        }

        // Elevation is checked after the source and root checks, so those failures are reported
        // first; this is the only check that returns AdminRequired.
        if (!WindowsElevationHelper.IsAdministrator())
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.AdminRequired, "创建 Program Files 下的 Junction 需要管理员权限，请以管理员身份启动 evvoVel。");
        }

        // The junction name is the set name as given. A name that contains separators or ".."
        // or is rooted would move the target outside VirtualSetsRoot, so it is rejected.
        var junctionPath = Path.Combine(VirtualSetsRoot, virtualSet.Name);
        // For example, a name of ..\A resolves to a parent above the root and fails, and an empty
        // name resolves to the root itself, whose parent is not the root, so it fails too.
        if (Path.GetDirectoryName(Path.GetFullPath(junctionPath)) is not { } junctionParent || !PathsEqual(junctionParent, VirtualSetsRoot))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"虚拟集名称无效：{virtualSet.Name}");
        }
        // Full form of the source path, used in every comparison against the junction's resolved
        // target.
        var sourcePath = Path.GetFullPath(virtualSet.FolderPath);

        // A different junction from an earlier call is removed before the new one is made; if that
        // removal fails, no new junction is attempted and the cleanup failure is returned.
        if (!string.IsNullOrWhiteSpace(_activeJunctionPath) && !PathsEqual(_activeJunctionPath, junctionPath))
        {
            var cleanup = RemoveJunctionIfOwned(_activeJunctionPath);
            if (!cleanup.Success)
            {
                return cleanup;
            }
        }

        if (File.Exists(junctionPath))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"目标路径已被文件占用，无法创建 Junction：{junctionPath}");
        }

        if (Directory.Exists(junctionPath))
        {
            // An existing directory is reused only when it is a reparse point that resolves to
            // this source; a real folder or a link to somewhere else is left alone and reported.
            if (IsJunctionPointingTo(junctionPath, sourcePath))
            {
                _activeJunctionPath = junctionPath;
                Log("INFO", $"复用已存在的 Junction：{junctionPath} -> {sourcePath}");
                return JunctionOperationResult.Ok(junctionPath);
            }

            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"目标目录已存在且不是当前场景的 Junction：{junctionPath}");
        }

        Log("INFO", $"创建 Junction：{junctionPath} -> {sourcePath}");

        var created = await CreateJunctionAsync(junctionPath, sourcePath, cancellationToken).ConfigureAwait(false);
        if (!created.Success)
        {
            return created;
        }

        // If waiting throws, the exception leaves this method and _activeJunctionPath is not
        // updated.
        await WaitForJunctionReadyAsync(junctionPath, sourcePath, cancellationToken).ConfigureAwait(false);
        _activeJunctionPath = junctionPath;
        Log("INFO", $"Junction 已就绪：{junctionPath}");
        return JunctionOperationResult.Ok(junctionPath);
    }

    /// <summary>
    /// Four waits of 100, 150, 250 and 500 ms, about 1 s in total; readiness is checked before each
    /// wait and once more after the last.
    /// </summary>
    private static readonly TimeSpan[] JunctionReadyPollDelays =
    [
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(150),
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500)
    ];

    /// <summary>
    /// A double quote would end the quoted mklink argument early, and % could trigger cmd variable
    /// expansion, so paths holding either are refused.
    /// </summary>
    private static readonly char[] UnsafeCommandChars = ['"', '%'];

    private async Task<JunctionOperationResult> CreateJunctionAsync(string junctionPath, string sourcePath, CancellationToken cancellationToken)
    {
        if (junctionPath.IndexOfAny(UnsafeCommandChars) >= 0 || sourcePath.IndexOfAny(UnsafeCommandChars) >= 0)
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"路径包含不支持的字符，无法创建 Junction：{junctionPath}");
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c mklink /J \"{junctionPath}\" \"{sourcePath}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = new Process { StartInfo = startInfo };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"启动 mklink 失败：{ex.Message}");
        }

        var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        // Success needs both a zero exit code and the directory now existing.
        if (process.ExitCode == 0 && Directory.Exists(junctionPath))
        {
            return JunctionOperationResult.Ok(junctionPath);
        }

        // Joins the non-blank output streams with a space; when both are blank, the exit code is
        // reported instead, for example mklink 退出码：1.
        var detail = string.Join(" ", new[] { stdout, stderr }.Where(text => !string.IsNullOrWhiteSpace(text))).Trim();
        if (string.IsNullOrWhiteSpace(detail))
        {
            detail = $"mklink 退出码：{process.ExitCode}";
        }

        return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"创建 Junction 失败：{detail}");
    }

    private async Task WaitForJunctionReadyAsync(string junctionPath, string sourcePath, CancellationToken cancellationToken)
    {
        foreach (var pollDelay in JunctionReadyPollDelays)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Ready means the link resolves to the source and a config XML is visible through it.
            if (IsJunctionPointingTo(junctionPath, sourcePath) && CalneRelVirtualSetsLocator.GetConfigXmlPath(junctionPath) is not null)
            {
                return;
            }

            await Task.Delay(pollDelay, cancellationToken).ConfigureAwait(false);
        }

        // After the last wait, only the link target is required, so a junction whose XML is still
        // not visible is accepted, while a wrong or missing target throws.
        if (!IsJunctionPointingTo(junctionPath, sourcePath))
        {
            throw new InvalidOperationException($"Junction 创建后校验失败：{junctionPath}");
        }
    }

    /// <summary>
    /// Deletes only a reparse point; a missing path counts as already removed and clears the
    /// tracked path.
    /// </summary>
    private JunctionOperationResult RemoveJunctionIfOwned(string junctionPath)
    {
        if (!Directory.Exists(junctionPath))
        {
            _activeJunctionPath = null;
            return JunctionOperationResult.Ok(junctionPath);
        }

        var directoryInfo = new DirectoryInfo(junctionPath);
        if (!directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"旧目标不是 Junction，已停止清理以保护真实目录：{junctionPath}");
        }

        try
        {
            // A non-recursive delete of a reparse point removes the link entry itself and leaves
            // the source folder's contents in place.
            Directory.Delete(junctionPath, recursive: false);
            Log("INFO", $"已删除旧 Junction：{junctionPath}");
            _activeJunctionPath = null;
            return JunctionOperationResult.Ok(junctionPath);
        }
        catch (Exception ex)
        {
            return JunctionOperationResult.Fail(CalneRelImportStatus.JunctionFailed, $"删除旧 Junction 失败：{ex.Message}");
        }
    }

    private static bool IsJunctionPointingTo(string junctionPath, string sourcePath)
    {
        if (!Directory.Exists(junctionPath))
        {
            return false;
        }

        var directoryInfo = new DirectoryInfo(junctionPath);
        if (!directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return false;
        }

        try
        {
            // returnFinalTarget follows any chain of links to the last target; a null result falls
            // through to the LinkTarget text below.
            var linkTarget = directoryInfo.ResolveLinkTarget(returnFinalTarget: true);
            if (linkTarget is not null)
            {
                return PathsEqual(linkTarget.FullName, sourcePath);
            }
        }
        catch
        {
            // Fall back to comparing LinkTarget when the runtime cannot resolve the reparse point.
        }

        var target = directoryInfo.LinkTarget;
        if (string.IsNullOrWhiteSpace(target))
        {
            return false;
        }

        // A relative link target is resolved against the junction's parent folder, so for C:\R\Set
        // a target of ..\Src resolves to C:\Src.
        var fullTarget = Path.IsPathRooted(target) ? target : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(junctionPath)!, target));
        return PathsEqual(fullTarget, sourcePath);
    }

    private void Log(string level, string message)
    {
        _logger?.Invoke(level, message);
    }

    /// <summary>
    /// Compares full paths while ignoring case and trailing separators, so C:\R\Sets\ and c:\r\sets
    /// are equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes the tracked junction, including one that was reused rather than created, then
    /// disposes the lock.
    /// </summary>
    public void Dispose()
    {
        if (!string.IsNullOrWhiteSpace(_activeJunctionPath))
        {
            RemoveJunctionIfOwned(_activeJunctionPath);
        }

        _syncLock.Dispose();
    }

    /// <summary>
    /// Carries either a junction path on success or a FailureStatus on failure, together with a
    /// message.
    /// </summary>
    public sealed class JunctionOperationResult
    {
        public bool Success { get; init; }

        public string Message { get; init; } = string.Empty;

        public string? JunctionPath { get; init; }

        public CalneRelImportStatus? FailureStatus { get; init; }

        public static JunctionOperationResult Ok(string junctionPath)
        {
            return new JunctionOperationResult
            {
                Success = true,
                JunctionPath = junctionPath,
                Message = $"Junction 已准备好：{junctionPath}"
            };
        }

        public static JunctionOperationResult Fail(CalneRelImportStatus status, string message)
        {
            return new JunctionOperationResult
            {
                Success = false,
                FailureStatus = status,
                Message = message
            };
        }
    }
}
