/*
 * Hides and restores drive icons in Explorer by editing the current user's per-drive bit masks
 * under the Explorer policy key. Hide sets a drive's bit in NoDrives. It also records, in
 * app-owned marker and "original" values, which drives it touched and what the user's own bits
 * were. ForceShow and ClearStaleHiddenDrives put those original bits back and drop the bookkeeping
 * once no marked drive remains. Every read-modify-write runs under one lock and ends by notifying
 * the shell, and Show defers to ForceShow unless SuppressAutomaticShow has been called.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace evvoVel.Services;

/// <summary>
/// Temporarily hides Explorer drive icons that belong to virtual sets.
/// The value is written to HKCU so it never changes another user's policy.
/// </summary>
public static class VirtualDriveVisibilityService
{
    private const string ExplorerPolicyPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    /// <summary>
    /// Bit mask of drives this class has hidden and not yet restored, where bit 0 is A and bit 25
    /// is Z.
    /// </summary>
    private const string MarkerValueName = "WelriRixHiddenDrives";
    /// <summary>
    /// Copies of the NoDrives and NoViewOnDrive bits as they were before the first Hide of each
    /// marked drive; only bits also set in the marker are meaningful.
    /// </summary>
    private const string OriginalNoDrivesValueName = "WelriRixOriginalNoDrives";
    private const string OriginalNoViewOnDriveValueName = "WelriRixOriginalNoViewOnDrive";
    private const string NoDrivesValueName = "NoDrives";
    private const string NoViewOnDriveValueName = "NoViewOnDrive";
    private const uint ShellBroadcastTimeoutMs = 100;
    /// <summary>
    /// Serializes the read-modify-write sequences on the shared registry values within this
    /// process, so two calls cannot overwrite each other's bits.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Once true, Show becomes a no-op; nothing in this class sets it back, and ForceShow ignores
    /// it.
    /// </summary>
    private static volatile bool _automaticShowSuppressed;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SendMessageTimeout(
        nint windowHandle,
        uint message,
        nuint wParam,
        string lParam,
        uint flags,
        uint timeout,
        out nuint result);

    public static void SuppressAutomaticShow() => _automaticShowSuppressed = true;

    public static void Hide(char driveLetter)
    {
        if (!OperatingSystem.IsWindows())
            return;

        int driveBit = GetDriveBit(driveLetter);
        if (driveBit == 0)
            return;

        lock (Sync)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(ExplorerPolicyPath, writable: true);
                if (key == null)
                    return;

                int noDrives = ReadMask(key, NoDrivesValueName);
                int noViewOnDrive = ReadMask(key, NoViewOnDriveValueName);
                int marker = ReadMask(key, MarkerValueName);
                int originalNoDrives = ReadMask(key, OriginalNoDrivesValueName);
                int originalNoViewOnDrive = ReadMask(key, OriginalNoViewOnDriveValueName);

                // Remember the user's own setting for this drive the first time it is hidden,
                // so that showing it again restores that setting.
                if ((marker & driveBit) == 0)
                {
                    // Only this drive's bit is copied in, and other drives' saved bits stay as
                    // they were. Example: with NoDrives = 1 (A hidden by the user), hiding C (bit
                    // 4) saves C's original as 0 and then writes NoDrives = 5.
                    originalNoDrives = (originalNoDrives & ~driveBit) | (noDrives & driveBit);
                    originalNoViewOnDrive = (originalNoViewOnDrive & ~driveBit) | (noViewOnDrive & driveBit);
                }

                // Only NoDrives is changed here; NoViewOnDrive keeps its current value, though its
                // original bit was saved above for restore.
                key.SetValue(NoDrivesValueName, noDrives | driveBit, RegistryValueKind.DWord);
                key.SetValue(MarkerValueName, marker | driveBit, RegistryValueKind.DWord);
                key.SetValue(OriginalNoDrivesValueName, originalNoDrives, RegistryValueKind.DWord);
                key.SetValue(OriginalNoViewOnDriveValueName, originalNoViewOnDrive, RegistryValueKind.DWord);
                NotifyShellChanged();
            }
            catch
            {
                // Visibility suppression is cosmetic. It must not block assignment.
            }
        }
    }

    public static void Show(char driveLetter)
    {
        if (_automaticShowSuppressed)
            return;

        ForceShow(driveLetter);
    }

    public static void ForceShow(char driveLetter)
    {
        if (!OperatingSystem.IsWindows())
            return;

        int driveBit = GetDriveBit(driveLetter);
        if (driveBit == 0)
            return;

        lock (Sync)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ExplorerPolicyPath, writable: true);
                if (key == null)
                    return;

                int marker = ReadMask(key, MarkerValueName);
                // A drive not in the marker was never hidden by this class, so its policy bits are
                // left alone.
                if ((marker & driveBit) == 0)
                    return;

                int originalNoDrives = ReadMask(key, OriginalNoDrivesValueName);
                int originalNoViewOnDrive = ReadMask(key, OriginalNoViewOnDriveValueName);
                // The drive's bit is cleared and replaced with the saved one, while other drives
                // keep their current bits. Continuing the example, NoDrives 5 with a saved C bit
                // of 0 becomes 1.
                int restoredNoDrives = (ReadMask(key, NoDrivesValueName) & ~driveBit) | (originalNoDrives & driveBit);
                int restoredNoViewOnDrive = (ReadMask(key, NoViewOnDriveValueName) & ~driveBit) | (originalNoViewOnDrive & driveBit);
                int remainingMarker = marker & ~driveBit;

                key.SetValue(NoDrivesValueName, restoredNoDrives, RegistryValueKind.DWord);
                key.SetValue(NoViewOnDriveValueName, restoredNoViewOnDrive, RegistryValueKind.DWord);

                // When no marked drive is left, the three bookkeeping values are deleted, so the
                // key holds only the user's own policy again.
                if (remainingMarker == 0)
                {
                    key.DeleteValue(MarkerValueName, throwOnMissingValue: false);
                    key.DeleteValue(OriginalNoDrivesValueName, throwOnMissingValue: false);
                    key.DeleteValue(OriginalNoViewOnDriveValueName, throwOnMissingValue: false);
                }
                else
                {
                    key.SetValue(MarkerValueName, remainingMarker, RegistryValueKind.DWord);
                }

                NotifyShellChanged();
            }
            catch
            {
                // Visibility suppression is cosmetic. It must not block eject.
            }
        }
    }

    /// <summary>
    /// Clears only values owned by a prior instance of this app.
    /// Existing user/system NoDrives or NoViewOnDrive policies are untouched.
    /// </summary>
    public static void ClearStaleHiddenDrives()
    {
        if (!OperatingSystem.IsWindows())
            return;

        lock (Sync)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(ExplorerPolicyPath, writable: true);
                if (key == null)
                    return;

                int marker = ReadMask(key, MarkerValueName);
                if (marker == 0)
                    return;

                int originalNoDrives = ReadMask(key, OriginalNoDrivesValueName);
                int originalNoViewOnDrive = ReadMask(key, OriginalNoViewOnDriveValueName);
                // Does the same restore as ForceShow, but for all marked drives at once by using
                // the whole marker as the mask. Bits outside the marker, including ones the user
                // set, are kept.
                int noDrives = (ReadMask(key, NoDrivesValueName) & ~marker) | (originalNoDrives & marker);
                int noViewOnDrive = (ReadMask(key, NoViewOnDriveValueName) & ~marker) | (originalNoViewOnDrive & marker);

                key.SetValue(NoDrivesValueName, noDrives, RegistryValueKind.DWord);
                key.SetValue(NoViewOnDriveValueName, noViewOnDrive, RegistryValueKind.DWord);
                key.DeleteValue(MarkerValueName, throwOnMissingValue: false);
                key.DeleteValue(OriginalNoDrivesValueName, throwOnMissingValue: false);
                key.DeleteValue(OriginalNoViewOnDriveValueName, throwOnMissingValue: false);
                NotifyShellChanged();
            }
            catch
            {
                // Visibility suppression is cosmetic. It must not block startup or prevent
                // the user from unloading a disk that became stuck in Explorer.
            }
        }
    }

    private static int GetDriveBit(char driveLetter)
    {
        // Example: 'c' becomes 'C' and maps to 1 << 2 = 4, while 'Z' gives 1 << 25. Anything
        // outside A to Z returns 0, which every caller treats as nothing to do.
        char upper = char.ToUpperInvariant(driveLetter);
        if (upper is < 'A' or > 'Z')
            return 0;
        return 1 << (upper - 'A');
    }

    private static int ReadMask(RegistryKey key, string valueName)
    {
        // A missing value, or any type other than the four integer kinds, reads as 0. 64-bit and
        // unsigned values are cast, keeping only their low 32 bits as a signed int.
        object? value = key.GetValue(valueName);
        return value switch
        {
            int x => x,
            long x => (int)x,
            uint x => (int)x,
            ulong x => (int)x,
            _ => 0
        };
    }

    private static void NotifyShellChanged()
    {
        // Sends a window message carrying the text "Policy", waiting at most
        // ShellBroadcastTimeoutMs so a slow window cannot stall the caller; the result is
        // discarded.
        SendMessageTimeout(
            new IntPtr(0xffff),
            0x001a,
            UIntPtr.Zero,
            "Policy",
            0x0002,
            ShellBroadcastTimeoutMs,
            out _);

        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const int SHCNF_FLUSH = 0x1000;

        // Then posts an association-change notification to the shell with the flush flag, so it is
        // processed before the call returns.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
    }
}
