/*
 * Exercises the scene library on disk. Plain scene folders, packages encrypted by
 * RsvsPackageService and zip containers with a manifest.json are built in a temporary folder for
 * each test. They are then read back through VirtualSetScannerService, OblevikContainerService and
 * the package service. Scene, KeyFile, WriteKeyFile, Packages and WriteContainer build these
 * inputs, and each container entry holds the text "data:" plus its own path, so reads can be
 * checked byte for byte. Packages are packed with one key file and read through a provider built
 * from the same file or from another one.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVel.Models;
using evvoVel.Services;
using evvoVel.ViewModels;
using Xunit;

namespace evvoVel.Tests;

/// <summary>
/// No WPF image decoder loads on Linux: a plain scene's resolution reads "-" there, and a
/// package whose preview bytes are decoded falls into the locked placeholder, so packed scenes
/// here carry no thumbnail.
/// </summary>
public sealed class SceneLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty temporary
    /// folder, and Dispose removes it with all its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("scenelib").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_scan_lists_a_plain_scene_a_package_and_a_container_once_each()
    {
        var library = Path.Combine(_root, "library");
        // The plain scene sits in a News subfolder, which is the category the scan reports for it.
        Scene(Path.Combine(library, "News", "Studio MID"));
        var packages = Packages(KeyFile("a.rsvkey"));
        // Packed without a thumbnail, because decoded preview bytes would make the package read as
        // locked here; the .rsvs file lands beside the plain scene in News.
        await packages.PackFolderAsync(Scene(Path.Combine(_root, "source", "Desk LEFT"), thumbnail: false), Path.Combine(library, "News", "Desk LEFT.rsvs"));
        // A container at the library root gets its category from the manifest's CategoryName and
        // its resolution and TotalBytes from the scene entry. The third entry puts a file in a
        // subfolder of the scene, and the test expects HasBackgroundFiles to be true.
        WriteContainer(Path.Combine(library, "sport.oblevik"),
            new { CategoryName = "Sport", Scenes = new[] { new { RelativePath = "Arena WIDE", Resolution = "1920 × 1080 (16:9)", TotalBytes = 42L } } },
            "Arena WIDE/config.xml", "Arena WIDE/thumbnail.jpg", "Arena WIDE/图片/bg.png");

        var sets = new VirtualSetScannerService(packages).Scan(library);

        // Each of the three sources appears exactly once, in name order, which is not the order of
        // their categories.
        Assert.Equal(new[] { "Arena WIDE", "Desk LEFT", "Studio MID" }, sets.Select(set => set.Name));
        Assert.Equal(new[] { "Sport", "News", "News" }, sets.Select(set => set.Category));
        // Only the container has a resolution, taken from its manifest; the plain scene and the
        // package read "-" because no image decoder is available here.
        Assert.Equal(new[] { "1920 × 1080 (16:9)", "-", "-" }, sets.Select(set => set.Resolution));
        // The preview is the raw bytes of the thumbnail entry, which WriteContainer filled with
        // "data:" plus the entry path.
        Assert.Equal("data:Arena WIDE/thumbnail.jpg", Encoding.UTF8.GetString(sets[0].PreviewImageBytes!));
        // SceneSizeBytes is 42 because it comes from the manifest's TotalBytes, not from the sizes
        // of the entries.
        Assert.True(sets[0].IsOblevikPackage && sets[0].HasBackgroundFiles && sets[0].SceneSizeBytes == 42);
        // The scanner was given the same key that packed the file, so the package counts as
        // readable.
        Assert.True(sets[1].IsEncryptedPackage && sets[1].IsEncryptedPackageReadable);
    }

    [Fact]
    public async Task A_package_read_with_another_key_is_refused_and_listed_as_locked()
    {
        var library = Path.Combine(_root, "library");
        await Packages(KeyFile("a.rsvkey")).PackFolderAsync(Scene(Path.Combine(_root, "Desk")), Path.Combine(library, "Desk.rsvs"));
        // A second service whose provider holds a different random key.
        var other = Packages(KeyFile("b.rsvkey"));

        // Reading metadata directly fails with a cryptographic error, but the scan does not throw.
        // It lists the package once with a suffix on its name and marks it unreadable.
        Assert.ThrowsAny<CryptographicException>(() => other.ReadMetadata(Path.Combine(library, "Desk.rsvs")));
        var set = Assert.Single(new VirtualSetScannerService(other).Scan(library));
        Assert.Equal("Desk（已加密，需导入密钥）", set.Name);
        Assert.False(set.IsEncryptedPackageReadable);
    }

    [Fact]
    public async Task A_zip_bundle_brings_the_key_that_opens_its_packages()
    {
        var keyPath = KeyFile("bundle.rsvkey");
        var packed = Path.Combine(_root, "Desk.rsvs");
        await Packages(keyPath).PackFolderAsync(Scene(Path.Combine(_root, "source", "Desk"), thumbnail: false), packed);
        var bundle = Path.Combine(_root, "bundle.zip");
        // The key and the package made with it travel in one zip: the key under a fixed name at
        // the root, the package in a scenes folder.
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(keyPath, "evvoVel.rsvkey");
            zip.CreateEntryFromFile(packed, "scenes/Desk.rsvs");
        }

        // The calls MainViewModel.ImportSceneLibraryArchiveAsync makes: the key entry first, then
        // ReadMetadata on each package before it is copied in. ImportPortableKey keeps the key
        // under DPAPI, so here the provider reads the bundled key file itself.
        var extracted = Path.Combine(_root, "extracted");
        ZipFile.ExtractToDirectory(bundle, extracted);
        var packages = Packages(Path.Combine(extracted, "evvoVel.rsvkey"));
        var package = Path.Combine(extracted, "scenes", "Desk.rsvs");
        // A provider built from the extracted key file opens the package, and the metadata name is
        // the name of the folder it was packed from.
        Assert.Equal("Desk", packages.ReadMetadata(package).Name);
        var library = Directory.CreateDirectory(Path.Combine(_root, "library")).FullName;
        File.Copy(package, Path.Combine(library, "Desk.rsvs"));

        // The package is only found after it has been copied into the library folder; with the
        // bundled key it is listed under its plain name and is readable.
        var set = Assert.Single(new VirtualSetScannerService(packages).Scan(library));
        Assert.Equal("Desk", set.Name);
        Assert.True(set.IsEncryptedPackageReadable);
    }

    [Fact]
    public void A_key_file_with_a_wrong_magic_or_length_is_refused_before_it_is_stored()
    {
        var bad = Path.Combine(_root, "bad.rsvkey");
        // The magic is right but the key is 16 bytes. The length field agrees with the payload,
        // yet both the import and the provider refuse the file.
        File.WriteAllBytes(bad, [.. "RSVK0001"u8, .. BitConverter.GetBytes(16), .. new byte[16]]);
        Assert.Throws<InvalidDataException>(() => new RsvsPackageService().ImportPortableKey(bad));
        Assert.Throws<InvalidDataException>(() => RsvsKeyProvider.FromPortableKey(bad));
        // A 32-byte key under a different magic is refused too; in these tests only the RSVK0001
        // header with a 32-byte key, as WriteKeyFile writes it, is accepted.
        File.WriteAllBytes(bad, [.. "RSVK0002"u8, .. BitConverter.GetBytes(32), .. new byte[32]]);
        Assert.Throws<InvalidDataException>(() => new RsvsPackageService().ImportPortableKey(bad));
    }

    [Fact]
    public void A_container_reads_a_file_by_either_path_form_from_any_offset()
    {
        var path = Path.Combine(_root, "a.oblevik");
        // Entry contents are "data:" plus the path, so "Arena/sub/clip.txt" holds 5 + 18 = 23
        // bytes.
        WriteContainer(path, new { CategoryName = "Sport" }, "Arena/config.xml", "Arena/sub/clip.txt");
        using var reader = new OblevikContainerService().Open(path);
        var buffer = new byte[8];

        Assert.Equal(new[] { "Arena/config.xml", "Arena/sub/clip.txt" }, reader.Files.Select(file => file.Path));
        // A backslash path finds the same entry; from offset 5 the next 8 bytes skip "data:" and
        // give "Arena/su".
        Assert.Equal(8, reader.Read(@"Arena\sub\clip.txt", 5, buffer));
        Assert.Equal("Arena/su", Encoding.UTF8.GetString(buffer));
        // From offset 20 only 3 of the 23 bytes remain, so Read returns 3 rather than filling the
        // buffer.
        Assert.Equal(3, reader.Read("Arena/sub/clip.txt", 20, buffer));
        // An unknown path throws instead of returning 0.
        Assert.Throws<FileNotFoundException>(() => reader.Read("Arena/none.txt", 0, buffer));
    }

    [Fact]
    public void A_container_scene_needs_its_own_folder_and_thumbnail_and_a_damaged_container_is_skipped()
    {
        var library = Path.Combine(_root, "library");
        Directory.CreateDirectory(Path.Combine(library, "Talk"));
        // The container sits in the Talk folder and its manifest names only B. A has a config.xml,
        // but its thumbnail is one folder down, and the root config.xml has no scene folder at
        // all.
        WriteContainer(Path.Combine(library, "Talk", "a.oblevik"),
            new { CategoryName = "Sport", Scenes = new[] { new { RelativePath = "B", Resolution = "1280 × 720 (16:9)" } } },
            "config.xml", "A/config.xml", "A/sub/thumbnail.jpg", "B/config.xml", "B/thumbnail.jpg");
        // Not a zip; the scan must skip it without throwing.
        File.WriteAllText(Path.Combine(library, "broken.oblevik"), "not a zip");

        var set = Assert.Single(new VirtualSetScannerService(new RsvsPackageService()).Scan(library));

        // The category comes from the Talk folder around the container, not from the manifest's
        // Sport, while the resolution is the one the manifest gives for B.
        Assert.Equal(("B", "Talk", "1280 × 720 (16:9)"), (set.Name, set.Category, set.Resolution));
        // A container scene's folder path is the container file path, a bar, and the scene's
        // relative path.
        Assert.Equal(Path.Combine(library, "Talk", "a.oblevik") + "|B", set.FolderPath);
    }

    [Fact]
    public void A_deflated_container_entry_read_in_pieces_gives_its_bytes_in_order_and_again_from_the_start()
    {
        var path = Path.Combine(_root, "clip.oblevik");
        // Each of the 40,000 items is at least a digit and a semicolon, so the content is at least
        // 80,000 bytes of repeating text. That is far more than one buffer, and it is stored
        // deflated.
        var content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 40000).Select(i => $"{i % 997};")));
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The manifest is written first, the same way WriteContainer does it.
            using (var stream = zip.CreateEntry("manifest.json").Open())
            {
                JsonSerializer.Serialize(stream, new { CategoryName = "Sport" });
            }
            using (var stream = zip.CreateEntry("Arena/clip.mp4", CompressionLevel.Optimal).Open())
            {
                stream.Write(content);
            }
        }
        using var reader = new OblevikContainerService().Open(path);
        var read = new List<byte>();
        var buffer = new byte[4096];
        int count;
        // Each call asks for the bytes after those already collected, so the loop ends when a read
        // at the end of the entry returns 0.
        while ((count = reader.Read("Arena/clip.mp4", read.Count, buffer)) > 0)
        {
            read.AddRange(buffer.Take(count));
        }

        Assert.Equal(content, read);
        // After the end has been reached, a read from offset 10 still fills the buffer with the
        // content from byte 10, so reads are not limited to moving forward.
        Assert.Equal(buffer.Length, reader.Read("Arena/clip.mp4", 10, buffer));
        Assert.Equal(content.Skip(10).Take(buffer.Length), buffer);
    }

    [Fact]
    public void A_cached_container_scene_and_locked_package_come_back_as_they_were()
    {
        // The mapping that writes and reads scene-cache.json; the rest of MainViewModel needs WPF.
        var viewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        // The constructor never runs, so this private field is set by hand to an empty dictionary
        // before ToCacheRecord is called.
        typeof(MainViewModel).GetField("_virtualSetFingerprints", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(viewModel, new Dictionary<string, string>());
        // ToCacheRecord is an instance method and FromCacheRecord a static one, hence the null
        // target when FromCacheRecord is invoked.
        var toRecord = typeof(MainViewModel).GetMethod("ToCacheRecord", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var fromRecord = typeof(MainViewModel).GetMethod("FromCacheRecord", BindingFlags.NonPublic | BindingFlags.Static)!;
        var container = new VirtualSet
        {
            Name = "B", FolderPath = "/library/a.oblevik|B", IsOblevikPackage = true,
            OblevikPackagePath = "/library/a.oblevik", OblevikSceneRelativePath = "B"
        };
        var locked = new VirtualSet { Name = "Desk", FolderPath = "/library/Desk.rsvs", IsEncryptedPackage = true, IsEncryptedPackageReadable = false };

        // Records go through real JSON serialization, so only what VirtualSetCacheRecord carries
        // survives the round trip.
        var json = JsonSerializer.Serialize(new[] { container, locked }.Select(set => toRecord.Invoke(viewModel, [set])).Cast<VirtualSetCacheRecord>().ToList());
        var restored = JsonSerializer.Deserialize<List<VirtualSetCacheRecord>>(json)!.Select(record => (VirtualSet)fromRecord.Invoke(null, [record])!).ToList();

        // The container scene keeps its package path and relative path and comes back readable.
        Assert.Equal((true, "/library/a.oblevik", "B", true), (restored[0].IsOblevikPackage, restored[0].OblevikPackagePath, restored[0].OblevikSceneRelativePath, restored[0].IsEncryptedPackageReadable));
        // The locked package comes back still encrypted and still unreadable.
        Assert.Equal((false, true, false), (restored[1].IsOblevikPackage, restored[1].IsEncryptedPackage, restored[1].IsEncryptedPackageReadable));
    }

    /// <summary>
    /// Writes a minimal scene folder and returns its path: a config.xml and, unless thumbnail is
    /// false, a three-byte thumbnail.jpg that is not a real image.
    /// </summary>
    private static string Scene(string folder, bool thumbnail = true)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.xml"), "<scene />");
        if (thumbnail)
        {
            File.WriteAllBytes(Path.Combine(folder, "thumbnail.jpg"), [1, 2, 3]);
        }
        return folder;
    }

    private string KeyFile(string name) => WriteKeyFile(Path.Combine(_root, name));

    /// <summary>
    /// A portable key file with a fresh random key.
    /// </summary>
    internal static string WriteKeyFile(string path)
    {
        // Key file layout: the eight ASCII bytes RSVK0001, the key length from BitConverter, then
        // 32 random bytes.
        File.WriteAllBytes(path, [.. "RSVK0001"u8, .. BitConverter.GetBytes(32), .. RandomNumberGenerator.GetBytes(32)]);
        return path;
    }

    /// <summary>
    /// Each call builds a new provider from the key file, so services built from the same file
    /// share one key.
    /// </summary>
    internal static RsvsPackageService Packages(string keyPath) => new(RsvsKeyProvider.FromPortableKey(keyPath));

    internal static void WriteContainer(string path, object manifest, params string[] entries)
    {
        // manifest.json is always the first entry; every other entry holds "data:" followed by its
        // own path in UTF-8.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var stream = zip.CreateEntry("manifest.json").Open())
        {
            JsonSerializer.Serialize(stream, manifest);
        }
        foreach (var entry in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(Encoding.UTF8.GetBytes("data:" + entry));
        }
    }
}

/// <summary>
/// Parallel runs are turned off for this collection because the test changes the current directory,
/// which is shared by the whole process.
/// </summary>
[CollectionDefinition(nameof(ScenePdfExportTests), DisableParallelization = true)]
[Collection(nameof(ScenePdfExportTests))]
public sealed class ScenePdfExportTests
{
    [Fact]
    public void The_export_fails_cleanly_without_a_font_and_writes_a_pdf_with_one()
    {
        // Off Windows the Windows folder is empty, so the fonts are looked up in "Fonts" under the
        // working directory; the test sets that directory (and so runs alone).
        var root = Directory.CreateTempSubdirectory("scenepdf").FullName;
        var previous = Directory.GetCurrentDirectory();
        var output = Path.Combine(root, "scenes.pdf");
        var scenes = new[] { new ScenePdfExportItem("Studio MID", null, null) };
        try
        {
            Directory.SetCurrentDirectory(root);
            // With no Fonts folder under the working directory, the export throws and leaves no
            // output file behind.
            Assert.Throws<FileNotFoundException>(() => ScenePdfExportService.Export(output, "场景", scenes));
            Assert.False(File.Exists(output));

            Directory.CreateDirectory(Path.Combine(root, "Fonts"));
            // A font from PdfSharp's bundled data is saved under the file name the export looks
            // for.
            File.WriteAllBytes(Path.Combine(root, "Fonts", "Deng.ttf"), PdfSharp.WPFonts.FontDataHelper.SegoeWP);
            ScenePdfExportService.Export(output, "场景", scenes);
            Assert.StartsWith("%PDF-", File.ReadAllText(output));
        }
        finally
        {
            // The previous directory is restored even when an assertion fails, and only then is
            // the temporary folder deleted.
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }
    }
}
