/*
 * Checks the protected drives by calling their file-system methods directly, with Caller objects
 * that supply only a process id. Each test instance gets its own temp root and a package service
 * keyed from a file in that root. It also starts a live calneRel process, which is killed,
 * together with deleting the root, in Dispose. Pack builds a small scene folder with random bytes
 * and packs it, and Open, List and Read wrap the Dokan-style calls and assert success where the
 * test needs it. The named xUnit collection keeps these tests from running in parallel with others
 * in it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using DokanNet;
using evvoVel.Services;
using Xunit;
using FileAccess = DokanNet.FileAccess;

namespace evvoVel.Tests;

/// <summary>
/// No Dokan driver here: the tests call the drive's file system the way Dokan would, on behalf
/// of this process, of a process named calneRel (a copy of sleep, which the policy trusts by its
/// name) and of process 1 (never calneRel).
/// </summary>
[Collection("calneRel processes")]
public sealed class ProtectedDriveTests : IDisposable
{
    /// <summary>
    /// Workspace path of the first package inside the drive, relative and without a leading
    /// backslash.
    /// </summary>
    private const string Workspace = @"RSCache\0123456789ABCDEF";
    private readonly string _root = Directory.CreateTempSubdirectory("drives").FullName;
    private readonly RsvsPackageService _packages;
    private readonly Process _calneRel;

    public ProtectedDriveTests()
    {
        _packages = SceneLibraryTests.Packages(SceneLibraryTests.WriteKeyFile(Path.Combine(_root, "k.rsvkey")));
        var executable = Path.Combine(_root, "calneRel");
        // The copy takes the name calneRel; only user read and execute are set on it.
        File.Copy("/usr/bin/sleep", executable);
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Sleeps for 60 seconds, long enough to outlive a test.
        _calneRel = Process.Start(executable, "60");
    }

    public void Dispose()
    {
        // Killed before the root is deleted, since its executable lives there.
        _calneRel.Kill();
        _calneRel.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task A_trusted_reader_sees_each_package_in_its_secure_layout_and_reads_its_bytes()
    {
        var package = await Pack("Desk");
        // A destination given with a trailing separator is taken as the same folder.
        var expected = Path.Combine(_root, "expected") + Path.DirectorySeparatorChar;
        // The secure extraction is the reference that the drive's listing and bytes are compared
        // against.
        await _packages.SecureExtractToDirectoryAsync(package, expected);
        // The first package loads lazily, while the second, added next, loads at once, so both
        // paths are covered.
        using var drive = new RsvsVirtualFileSystem(package, Workspace, deferPackageLoad: true, _ => { }, _packages);
        drive.AddPackage(await Pack("Studio"), @"RSCache\FEDCBA9876543210", deferPackageLoad: false);
        // Needed so calneRel may read config.xml, which the loop below reads.
        drive.SetImportAccess(Workspace, true);
        var calneRel = new Caller(_calneRel.Id);

        Assert.Equal(new[] { "RSCache" }, List(drive, @"\", calneRel));
        Assert.Equal(new[] { "0123456789ABCDEF", "FEDCBA9876543210" }, List(drive, @"\RSCache", calneRel));
        // Sorted ignoring case, matching the order the drive is expected to list in.
        var files = Directory.GetFiles(expected).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // a.tmp is not in the source folder, so this checks the secure layout rather than the
        // original names.
        Assert.Contains("a.tmp", files);
        Assert.Equal(files, List(drive, @"\" + Workspace, calneRel));
        foreach (var file in files)
        {
            var bytes = Read(drive, $@"\{Workspace}\{file}", calneRel);
            // Secure extraction writes config.xml with a byte order mark; the drive serves it without.
            if (file == "config.xml")
                Assert.Equal(File.ReadAllText(Path.Combine(expected, file)), Encoding.UTF8.GetString(bytes));
            else
                Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file!)), bytes);
        }

        drive.RemovePackage(@"RSCache\FEDCBA9876543210");
        Assert.Equal(new[] { "0123456789ABCDEF" }, List(drive, @"\RSCache", calneRel));
        // Preloading a removed workspace reports false.
        Assert.False(drive.PreloadPackage(@"RSCache\FEDCBA9876543210"));
    }

    [Fact]
    public async Task Other_processes_are_refused_and_calneRel_reads_config_only_while_importing()
    {
        using var drive = new RsvsVirtualFileSystem(await Pack("Desk"), Workspace, deferPackageLoad: false, _ => { }, _packages);
        var config = $@"\{Workspace}\config.xml";
        var thumbnail = $@"\{Workspace}\a.tmp";
        // Process 1 is never calneRel, so it plays a stranger.
        var stranger = new Caller(1);
        var calneRel = new Caller(_calneRel.Id);

        Assert.Equal(DokanResult.AccessDenied, drive.FindFiles(@"\", out _, stranger));
        Assert.Equal(DokanResult.AccessDenied, Open(drive, thumbnail, stranger));
        Assert.Equal(DokanResult.AccessDenied, drive.ReadFile(thumbnail, new byte[8], out _, 0, stranger));

        Assert.Equal(DokanResult.Success, Open(drive, thumbnail, calneRel));
        Assert.Equal(DokanResult.AccessDenied, Open(drive, config, calneRel));
        Assert.Equal(DokanResult.AccessDenied, drive.ReadFile(config, new byte[8], out _, 0, calneRel));
        // The test process itself opens config.xml without import access.
        Assert.Equal(DokanResult.Success, Open(drive, config, new Caller(Environment.ProcessId)));
        drive.SetImportAccess(Workspace, true);
        Assert.Equal(DokanResult.Success, Open(drive, config, calneRel));
        drive.SetImportAccess(Workspace, false);
        Assert.Equal(DokanResult.AccessDenied, Open(drive, config, calneRel));

        _calneRel.Kill();
        _calneRel.WaitForExit();
        // Trust is checked against the live process, so its id is no longer trusted once it has
        // exited.
        Assert.False(CalnerelProcessAccessPolicy.IsTrusted(_calneRel.Id));
    }

    [Fact]
    public async Task The_first_read_of_config_is_reported_once_and_writes_are_refused()
    {
        var reported = new List<string>();
        // Each reported path goes into `reported`.
        using var drive = new RsvsVirtualFileSystem(await Pack("Desk"), Workspace, deferPackageLoad: true, reported.Add, _packages);
        var config = $@"\{Workspace}\config.xml";
        var calneRel = new Caller(_calneRel.Id);
        drive.SetImportAccess(Workspace, true);

        Assert.Empty(reported);
        Assert.Contains("a.tmp", Encoding.UTF8.GetString(Read(drive, config, calneRel)));
        Read(drive, config, calneRel);
        // Two reads produce a single report, with the path given relative to the drive root.
        Assert.Equal(new[] { Workspace + @"\config.xml" }, reported);

        Assert.Equal(DokanResult.AccessDenied, drive.WriteFile(config, [1], out _, 0, calneRel));
        Assert.Equal(DokanResult.AccessDenied, drive.CreateFile(config, FileAccess.WriteData, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, calneRel));
        // Creating a new file is refused even with read-only access requested.
        Assert.Equal(DokanResult.AccessDenied, drive.CreateFile($@"\{Workspace}\new.txt", FileAccess.GenericRead, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, calneRel));
        Assert.Equal(DokanResult.AccessDenied, drive.DeleteFile(config, calneRel));
        Assert.Equal(DokanResult.AccessDenied, drive.MoveFile(config, $@"\{Workspace}\b.xml", false, calneRel));
    }

    [Fact]
    public async Task A_secure_layout_copied_into_the_library_is_reported_as_an_export_and_not_listed()
    {
        var library = Path.Combine(_root, "library");
        var copy = Path.Combine(library, "Copied");
        await _packages.SecureExtractToDirectoryAsync(await Pack("Desk"), copy);
        var events = new List<ProtectedDriveSecurityEvent>();
        // The event is static, so only events for this copy's path are counted.
        void OnExport(ProtectedDriveSecurityEvent e) { if (e.Path == copy) events.Add(e); }
        ProtectedDriveSecurityEventMonitor.ExportDetected += OnExport;
        try
        {
            Assert.Empty(new VirtualSetScannerService(_packages).Scan(library));
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from outliving the test.
            ProtectedDriveSecurityEventMonitor.ExportDetected -= OnExport;
        }

        var detected = Assert.Single(events);
        // One export event, with a 16-character resource signature.
        Assert.Equal(("PROTECTED_SCENE_EXPORT_DETECTED", 16), (detected.EventType, detected.ResourceSignature.Length));
    }

    [Fact]
    public void The_program_itself_reads_a_mounted_container_while_other_processes_are_refused()
    {
        var path = Path.Combine(_root, "sport.oblevik");
        // The container's entry is expected to read back as "data:" followed by its entry name.
        SceneLibraryTests.WriteContainer(path, new { CategoryName = "Sport" }, "Arena/config.xml");
        using var mount = new OblevikFileSystem(new OblevikContainerService().Open(path));
        var config = @"\Arena\config.xml";
        var buffer = new byte[32];

        Assert.Equal(DokanResult.AccessDenied, mount.CreateFile(config, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, new Caller(1)));
        Assert.Equal(DokanResult.AccessDenied, mount.ReadFile(config, buffer, out _, 0, new Caller(1)));
        var self = new Caller(Environment.ProcessId);
        Assert.Equal(DokanResult.Success, mount.CreateFile(config, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, self));
        Assert.Equal(DokanResult.Success, mount.ReadFile(config, buffer, out var read, 0, self));
        Assert.Equal("data:Arena/config.xml", Encoding.UTF8.GetString(buffer, 0, read));
    }

    [Fact]
    public void A_protected_directory_lists_only_the_names_that_match_the_pattern()
    {
        var source = Directory.CreateDirectory(Path.Combine(_root, "protected")).FullName;
        File.WriteAllText(Path.Combine(source, "config.xml"), "<scene />");
        File.WriteAllBytes(Path.Combine(source, "bg.png"), [1]);
        var directory = new ProtectedDirectoryFileSystem(source);

        // The bg.png file must not appear for "*.xml".
        Assert.Equal(DokanResult.Success, directory.FindFilesWithPattern(@"\", "*.xml", out var files, new Caller(Environment.ProcessId)));
        Assert.Equal(new[] { "config.xml" }, files.Select(file => file.FileName));
    }

    private async Task<string> Pack(string name)
    {
        var folder = Path.Combine(_root, "source", name);
        Directory.CreateDirectory(Path.Combine(folder, "img"));
        // References img/bg.png and thumbnail.jpg, so the packed scene has a nested file and a
        // thumbnail.
        File.WriteAllText(Path.Combine(folder, "config.xml"), "<scene><bg>img/bg.png</bg><thumb>thumbnail.jpg</thumb></scene>");
        // Random content makes every package's bytes differ.
        File.WriteAllBytes(Path.Combine(folder, "thumbnail.jpg"), RandomNumberGenerator.GetBytes(40));
        File.WriteAllBytes(Path.Combine(folder, "img", "bg.png"), RandomNumberGenerator.GetBytes(100));
        File.WriteAllBytes(Path.Combine(folder, "clip.mp4"), RandomNumberGenerator.GetBytes(30));
        var package = Path.Combine(_root, name + ".rsvs");
        await _packages.PackFolderAsync(folder, package);
        return package;
    }

    private static NtStatus Open(RsvsVirtualFileSystem drive, string path, Caller caller) =>
        drive.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, caller);

    private static string?[] List(RsvsVirtualFileSystem drive, string path, Caller caller)
    {
        Assert.Equal(DokanResult.Success, drive.FindFiles(path, out var files, caller));
        return files.Select(file => file.FileName).ToArray();
    }

    /// <summary>
    /// Reads in 7-byte pieces, so every offset path of the read is taken.
    /// </summary>
    private static byte[] Read(RsvsVirtualFileSystem drive, string path, Caller caller)
    {
        // Opening first mirrors Dokan's order, where CreateFile comes before reads.
        Assert.Equal(DokanResult.Success, Open(drive, path, caller));
        var content = new List<byte>();
        var buffer = new byte[7];
        int read;
        do
        {
            // The offset is the byte count gathered so far. The loop ends on a zero-byte read, so
            // reading at end of file must return Success with 0. A 40-byte file, for example,
            // takes five reads of 7, one of 5 and a final one of 0.
            Assert.Equal(DokanResult.Success, drive.ReadFile(path, buffer, out read, content.Count, caller));
            content.AddRange(buffer.Take(read));
        } while (read > 0);
        return content.ToArray();
    }

    /// <summary>
    /// Supplies only a process id for the file systems' access checks.
    /// </summary>
    private sealed class Caller(int processId) : IDokanFileInfo
    {
        public object? Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache => false;
        public bool PagingIo => false;
        public int ProcessId => processId;
        public bool SynchronousIo => false;
        public bool WriteToEndOfFile => false;
        /// <summary>
        /// Any call to GetRequestor throws and so fails the test.
        /// </summary>
        public WindowsIdentity GetRequestor() => throw new NotSupportedException();
        public bool TryResetTimeout(int milliseconds) => false;
    }
}
