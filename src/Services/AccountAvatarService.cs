/*
 * Keeps each account's avatar choice: either one of eight bundled default images or a custom
 * picture cropped and scaled into the app's local data folder. All choices are held in a
 * case-insensitive dictionary keyed by account id. Every public change goes through
 * GetOrCreateProfile, updates the record, writes the whole set to a JSON file with SaveProfiles,
 * and returns an AccountAvatarState built by BuildState. Custom pictures are checked by
 * ValidateAvatarFile and decoded by LoadFrame before use. Replaced custom files are deleted only
 * when they sit inside the service's own avatar folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace evvoVel.Services
{
    public sealed class AccountAvatarService : IAccountAvatarService
    {
        /// <summary>
        /// Upper limit on the source file size in bytes: 2 × 1024 × 1024 = 2,097,152.
        /// ValidateAvatarFile checks it before any decoding.
        /// </summary>
        private const long MaxAvatarFileSize = 2 * 1024 * 1024;
        /// <summary>
        /// Side length of every saved custom avatar. The centre square crop is rescaled to this
        /// size unless it already matches.
        /// </summary>
        private const int AvatarPixelSize = 512;
        /// <summary>
        /// Largest width or height LoadFrame accepts after decoding, so a small file that expands
        /// to a huge bitmap is rejected.
        /// </summary>
        private const int MaxDecodedDimension = 12_000;
        private static readonly string[] SupportedExtensions =
        [
            ".jpg",
            ".jpeg",
            ".png",
            ".webp"
        ];

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvoVel");

        private static readonly string AvatarDirectory = Path.Combine(
            DataDirectory,
            "AccountAvatars");

        private static readonly string ProfilePath = Path.Combine(
            DataDirectory,
            "account-avatars.json");

        /// <summary>
        /// Loaded once in the constructor and changed in place. Keys ignore case, so "Alice" and
        /// "alice" share one record.
        /// </summary>
        private readonly Dictionary<string, AvatarProfileRecord> _profiles;
        /// <summary>
        /// Set when the JSON file exists but could not be read or parsed. While it is true,
        /// SaveProfiles writes nothing.
        /// </summary>
        private bool _profileFileUnreadable;

        public AccountAvatarService()
        {
            // Produces "default-avatar-01" through "default-avatar-08". LoadProfiles runs after
            // this, and later normalization depends on this list being filled.
            DefaultAvatarKeys = Enumerable.Range(1, 8)
                .Select(index => $"default-avatar-{index:00}")
                .ToArray();
            _profiles = LoadProfiles();
        }

        public IReadOnlyList<string> DefaultAvatarKeys { get; }

        public AccountAvatarState GetState(string accountId)
        {
            // Creating a profile here can pick a random default and save it at once.
            var profile = GetOrCreateProfile(accountId);
            if (!string.IsNullOrWhiteSpace(profile.CustomAvatarPath) &&
                !File.Exists(profile.CustomAvatarPath))
            {
                // A stored custom path whose file has gone is cleared and saved, so later calls
                // stop checking a missing file.
                profile.CustomAvatarPath = string.Empty;
                SaveProfiles();
            }

            return BuildState(profile);
        }

        public string GetDefaultAvatarSource(string avatarKey)
        {
            var normalizedKey = NormalizeDefaultAvatarKey(avatarKey);
            // WPF pack URI for a PNG in the application's Resources/Avatars folder. Unknown keys
            // already fell back to the first default, so this always names one of the eight.
            return "pack://application:,,,/Resources/Avatars/" +
                normalizedKey + ".png";
        }

        public string PrepareCustomAvatarPreview(string filePath)
        {
            // Nothing is copied or changed here. The file is only validated and fully decoded, so
            // a bad picture fails before the caller shows it.
            ValidateAvatarFile(filePath);
            using var stream = File.Open(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            LoadFrame(stream, filePath);
            return Path.GetFullPath(filePath);
        }

        public AccountAvatarState SaveCustomAvatar(string accountId, string sourcePath)
        {
            ValidateAvatarFile(sourcePath);
            Directory.CreateDirectory(AvatarDirectory);

            BitmapFrame frame;
            using (var stream = File.Open(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                frame = LoadFrame(stream, sourcePath);
            }

            // Takes the largest centred square. For example, 800×600 gives cropSize 600, cropX
            // (800−600)/2 = 100 and cropY 0.
            var cropSize = Math.Min(frame.PixelWidth, frame.PixelHeight);
            var cropX = Math.Max(0, (frame.PixelWidth - cropSize) / 2);
            var cropY = Math.Max(0, (frame.PixelHeight - cropSize) / 2);
            BitmapSource output = new CroppedBitmap(
                frame,
                new Int32Rect(cropX, cropY, cropSize, cropSize));

            // A 512×512 source skips the redraw. A 600-pixel crop is redrawn to 512.
            if (cropSize != AvatarPixelSize)
            {
                output = ResizeBitmap(output, AvatarPixelSize);
            }

            output.Freeze();
            // The name is 16 hex characters of the account id's SHA-256 plus a UTC timestamp to
            // the millisecond. Raw ids never reach the file system, and each save gets a new name.
            var fileName = $"{BuildSafeAccountKey(accountId)}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.png";
            var destinationPath = Path.Combine(AvatarDirectory, fileName);
            using (var output_stream = File.Create(destinationPath))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(output));
                encoder.Save(output_stream);
            }

            var profile = GetOrCreateProfile(accountId);
            // The old file is removed only after the new PNG has been written. A failed decode or
            // encode above therefore leaves the previous avatar in place.
            TryDeleteOwnedCustomAvatar(profile.CustomAvatarPath, destinationPath);
            profile.CustomAvatarPath = destinationPath;
            profile.UpdatedAtUtc = DateTime.UtcNow;
            SaveProfiles();
            return BuildState(profile);
        }

        public AccountAvatarState UseDefaultAvatar(
            string accountId,
            string avatarKey)
        {
            var profile = GetOrCreateProfile(accountId);
            // Unknown or empty keys become "default-avatar-01" rather than failing.
            var normalizedKey = NormalizeDefaultAvatarKey(avatarKey);
            TryDeleteOwnedCustomAvatar(
                profile.CustomAvatarPath,
                keepPath: null);
            profile.DefaultAvatarKey = normalizedKey;
            profile.CustomAvatarPath = string.Empty;
            profile.UpdatedAtUtc = DateTime.UtcNow;
            SaveProfiles();
            return BuildState(profile);
        }

        /// <summary>
        /// Clears only the custom picture. The default key assigned earlier is kept, so the account
        /// goes back to that image.
        /// </summary>
        public AccountAvatarState RestoreAssignedDefault(string accountId)
        {
            var profile = GetOrCreateProfile(accountId);
            TryDeleteOwnedCustomAvatar(profile.CustomAvatarPath, keepPath: null);
            profile.CustomAvatarPath = string.Empty;
            profile.UpdatedAtUtc = DateTime.UtcNow;
            SaveProfiles();
            return BuildState(profile);
        }

        private AccountAvatarState BuildState(AvatarProfileRecord profile)
        {
            // The file's existence is checked again, so a missing file shows the default source
            // without changing the stored record.
            var hasCustomAvatar = !string.IsNullOrWhiteSpace(profile.CustomAvatarPath) &&
                File.Exists(profile.CustomAvatarPath);
            return new AccountAvatarState(
                profile.DefaultAvatarKey,
                hasCustomAvatar
                    ? profile.CustomAvatarPath
                    : GetDefaultAvatarSource(profile.DefaultAvatarKey),
                hasCustomAvatar);
        }

        private AvatarProfileRecord GetOrCreateProfile(string accountId)
        {
            var normalizedAccountId = NormalizeAccountId(accountId);
            if (_profiles.TryGetValue(normalizedAccountId, out var profile))
            {
                // Corrects a stored key that is no longer one of the defaults, such as one edited
                // in the JSON file. The change stays in memory until the next save.
                profile.DefaultAvatarKey = NormalizeDefaultAvatarKey(
                    profile.DefaultAvatarKey);
                return profile;
            }

            // Returns 0 to 7 for the eight keys, giving each new account a random starting avatar.
            var randomIndex = RandomNumberGenerator.GetInt32(DefaultAvatarKeys.Count);
            var created = new AvatarProfileRecord
            {
                AccountId = normalizedAccountId,
                DefaultAvatarKey = DefaultAvatarKeys[randomIndex],
                UpdatedAtUtc = DateTime.UtcNow
            };
            _profiles[normalizedAccountId] = created;
            SaveProfiles();
            return created;
        }

        private BitmapFrame LoadFrame(Stream stream, string filePath)
        {
            try
            {
                // OnLoad reads all pixel data now, so the frame stays usable after the caller
                // disposes the stream.
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                var frame = decoder.Frames.FirstOrDefault() ??
                    throw new InvalidDataException("图片文件没有可用画面。");
                if (frame.PixelWidth <= 0 ||
                    frame.PixelHeight <= 0 ||
                    frame.PixelWidth > MaxDecodedDimension ||
                    frame.PixelHeight > MaxDecodedDimension)
                {
                    throw new InvalidDataException("头像尺寸无效或图片尺寸过大。");
                }

                // A frozen frame is read-only and can be used from other threads.
                frame.Freeze();
                return frame;
            }
            catch (InvalidDataException)
            {
                // Size and frame errors raised above pass through with their own messages instead
                // of being replaced by the generic text below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other decoder failure is wrapped. For .webp files the message points to the
                // system WebP codec, since WPF decodes WEBP only when one is installed.
                var extension = Path.GetExtension(filePath);
                var isWebp = string.Equals(
                    extension,
                    ".webp",
                    StringComparison.OrdinalIgnoreCase);
                throw new InvalidDataException(
                    isWebp
                        ? "无法读取该 WEBP 图片，请确认系统已安装 WebP 图像扩展，" +
                            "或改用 JPG、JPEG、PNG。"
                        : "无法读取头像图片，请选择有效的 JPG、JPEG、PNG 或 WEBP 文件。",
                    ex);
            }
        }

        private static BitmapSource ResizeBitmap(
            BitmapSource source,
            int pixelSize)
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Drawing into a pixelSize square at 96 DPI makes one device-independent unit
                // equal one pixel, so the source is stretched to exactly pixelSize × pixelSize.
                context.DrawImage(source, new System.Windows.Rect(
                    0,
                    0,
                    pixelSize,
                    pixelSize));
            }

            var target = new RenderTargetBitmap(
                pixelSize,
                pixelSize,
                96,
                96,
                System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }

        private static void ValidateAvatarFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                // Checks run in this order: missing file, then extension, then size. The first
                // failure is the one reported.
                throw new FileNotFoundException("头像文件不存在。", filePath);
            }

            var extension = Path.GetExtension(filePath);
            if (!SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("仅支持 JPG、JPEG、PNG 和 WEBP 图片。");
            }

            var info = new FileInfo(filePath);
            if (info.Length > MaxAvatarFileSize)
            {
                throw new InvalidDataException("头像文件不能超过 2MB。");
            }
        }

        private string NormalizeDefaultAvatarKey(string avatarKey)
        {
            if (!DefaultAvatarKeys.Contains(
                avatarKey,
                StringComparer.OrdinalIgnoreCase))
            {
                // Any key not in the list, including null, maps to the first default. A matching
                // key is returned with the caller's casing.
                return DefaultAvatarKeys[0];
            }

            return avatarKey;
        }

        private static string NormalizeAccountId(string accountId)
        {
            // Blank ids all share the single "local-user" profile, and other ids are trimmed, so "
            // bob " and "bob" are the same account.
            return string.IsNullOrWhiteSpace(accountId)
                ? "local-user"
                : accountId.Trim();
        }

        private static string BuildSafeAccountKey(string accountId)
        {
            var normalized = NormalizeAccountId(accountId);
            var bytes = Encoding.UTF8.GetBytes(normalized);
            var hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }

        private Dictionary<string, AvatarProfileRecord> LoadProfiles()
        {
            _profileFileUnreadable = false;
            try
            {
                if (!File.Exists(ProfilePath))
                {
                    return new Dictionary<string, AvatarProfileRecord>(StringComparer.OrdinalIgnoreCase);
                }

                var json = File.ReadAllText(ProfilePath);
                var records = JsonSerializer.Deserialize<List<AvatarProfileRecord>>(json, JsonOptions) ?? [];
                // Records with blank ids are dropped. Duplicate ids that differ only in case
                // collapse to the last one in the file.
                return records
                    .Where(record => !string.IsNullOrWhiteSpace(record.AccountId))
                    .GroupBy(record => record.AccountId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // The existing file is left untouched so stored choices survive; changes stay in memory.
                _profileFileUnreadable = true;
                return new Dictionary<string, AvatarProfileRecord>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private void SaveProfiles()
        {
            if (_profileFileUnreadable)
            {
                return;
            }

            // The list is sorted by account id so the file's layout stays stable between saves.
            Directory.CreateDirectory(DataDirectory);
            var json = JsonSerializer.Serialize(
                _profiles.Values.OrderBy(record => record.AccountId).ToList(),
                JsonOptions);
            // Writing a temporary file and moving it over the real one means a crash mid-write
            // leaves the old JSON intact rather than a truncated file.
            var temporaryPath = ProfilePath + ".tmp";
            File.WriteAllText(temporaryPath, json, System.Text.Encoding.UTF8);
            File.Move(temporaryPath, ProfilePath, overwrite: true);
        }

        private static void TryDeleteOwnedCustomAvatar(string path, string? keepPath)
        {
            // Skips empty paths, the file being kept (the newly written avatar), and files that no
            // longer exist.
            if (string.IsNullOrWhiteSpace(path) ||
                string.Equals(path, keepPath, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(path))
            {
                return;
            }

            try
            {
                var fullPath = Path.GetFullPath(path);
                // The trailing separator stops a sibling such as "AccountAvatarsOld" from passing
                // the prefix test. Files the user picked from elsewhere are never deleted.
                var avatarRoot = Path.GetFullPath(AvatarDirectory) + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(avatarRoot, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(fullPath);
                }
            }
            catch
            {
                // A failed cleanup must never block the account workspace.
            }
        }

        /// <summary>
        /// Shape of one entry in the JSON file. Property names are matched without regard to case
        /// when read.
        /// </summary>
        private sealed class AvatarProfileRecord
        {
            public string AccountId { get; set; } = string.Empty;
            public string DefaultAvatarKey { get; set; } = string.Empty;
            public string CustomAvatarPath { get; set; } = string.Empty;
            public DateTime UpdatedAtUtc { get; set; }
        }
    }
}
