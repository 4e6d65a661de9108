/*
 * Detects whether a drive letter is still mounted and asks Dokan to remove that mount point.
 * EnsureReleasedAsync ties the two together: it checks presence, runs one removal attempt on the
 * thread pool, then polls until the drive is gone or the timeout runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using DokanNet.Logging;

namespace evvoVel.Services
{
    /// <summary>
    /// Dokan 挂载点清理工具。
    /// </summary>
    public static class DokanMountPointService
    {
        public static bool IsDrivePresent(char driveLetter)
        {
            char normalized = Char.ToUpperInvariant(driveLetter);
            string root = $"{normalized}:\\";
            // A drive counts as present if any DriveInfo name starts with the letter, compared
            // upper-case, or if its root, such as E:\, exists as a directory.
            return DriveInfo.GetDrives().Any(drive => Char.ToUpperInvariant(drive.Name[0]) == normalized)
                || Directory.Exists(root);
        }

        public static async Task<bool> EnsureReleasedAsync(
            char driveLetter,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            char normalized = Char.ToUpperInvariant(driveLetter);
            if (!IsDrivePresent(normalized))
            {
                return true;
            }

            // CancellationToken.None means cancellation cannot skip the removal once it is queued.
            // Its bool result is ignored, and only the polling below decides the outcome.
            await Task.Run(() => TryRemoveMountPoint(normalized), CancellationToken.None)
                .ConfigureAwait(false);

            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 50 ms, so a 1 s timeout allows about 20 checks. Cancellation throws
            // instead of returning false, and after the timeout one last check decides the result.
            while (stopwatch.Elapsed < timeout)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsDrivePresent(normalized))
                {
                    return true;
                }

                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }

            return !IsDrivePresent(normalized);
        }

        public static bool TryRemoveMountPoint(char driveLetter)
        {
            // Off Windows it reports success without calling Dokan.
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }

            string mountPoint = $"{Char.ToUpperInvariant(driveLetter)}:\\";

            try
            {
                using Dokan instance = new Dokan(new NullLogger());
                // The instance is disposed when the block exits. Any exception, whether from
                // construction or from removal, yields false.
                instance.RemoveMountPoint(mountPoint);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
