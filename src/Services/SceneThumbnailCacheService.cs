using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace evvoVel.Services;

/// <summary>
/// Keeps scaled-down copies of scene thumbnails under the data directory, so the scene cards
/// need not decode full-size previews. A copy is named after the source's path, length and write
/// time, so a changed source gets a new copy.
/// </summary>
public sealed class SceneThumbnailCacheService
{
    /// <summary>
    /// The width the cards decode thumbnails at.
    /// </summary>
    private const int MaximumWidth = 640;
    private readonly string _cacheDirectory;

    public SceneThumbnailCacheService(string dataDirectory)
    {
        _cacheDirectory = Path.Combine(dataDirectory, "scene-thumbnails");
    }

    /// <summary>
    /// Returns the cached copy, making it first when needed, or the path itself when the image is
    /// no wider than the cards show it, or null when the image cannot be read or the copy written.
    /// </summary>
    public string? EnsureOptimized(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var key = SHA256.HashData(Encoding.UTF8.GetBytes($"{info.FullName.ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"));
            var cachedPath = Path.Combine(_cacheDirectory, Convert.ToHexString(key, 0, 16).ToLowerInvariant() + ".jpg");
            if (File.Exists(cachedPath))
            {
                return cachedPath;
            }

            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // DelayCreation reads only the header, which is enough to learn the width.
            var width = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth;
            if (width <= MaximumWidth)
            {
                return path;
            }

            stream.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = MaximumWidth;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            // Written beside the target and moved in, so a half-written copy is never returned.
            var temporaryPath = cachedPath + ".tmp";
            if (!MaterialThumbnailCacheService.Save(bitmap, temporaryPath))
            {
                return null;
            }
            File.Move(temporaryPath, cachedPath, true);
            return cachedPath;
        }
        catch
        {
            return null;
        }
    }
}
