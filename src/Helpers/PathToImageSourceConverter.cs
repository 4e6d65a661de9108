using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace evvoVel.Helpers;

/// <summary>
/// Turns a thumbnail (a file path, an image URI or the image bytes) into an ImageSource for
/// binding. Files and bytes are decoded at most 640 pixels wide, frozen and cached, so the same
/// thumbnail is decoded once and the preload methods can do the work off the UI thread.
/// </summary>
public sealed class PathToImageSourceConverter : IValueConverter
{
    private const int ThumbnailDecodeWidth = 640;

    /// <summary>
    /// Keyed by full path, length and write time, so a replaced file misses its old entry. Weak,
    /// so images no view shows any more can be collected.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<ImageSource>> PathImageCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the array itself (reference identity); an entry goes when its array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], WeakReference<ImageSource>> ByteImageCache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            byte[] { Length: > 0 } bytes => GetOrLoadImage(bytes),
            string path when !string.IsNullOrWhiteSpace(path) => GetOrLoadImage(path),
            _ => null
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Decodes the files on the thread pool into the cache. Blank, missing and non-file entries are
    /// skipped.
    /// </summary>
    public static Task PreloadAsync(IEnumerable<string?> paths, CancellationToken cancellationToken)
    {
        var list = paths.OfType<string>().Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        return Task.Run(() =>
        {
            foreach (var path in list)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(path))
                {
                    GetOrLoadImage(path);
                }
            }
        }, cancellationToken);
    }

    public static Task PreloadBytesAsync(IEnumerable<byte[]> bytes, CancellationToken cancellationToken)
    {
        var list = bytes.Where(item => item is { Length: > 0 }).ToArray();
        return Task.Run(() =>
        {
            foreach (var item in list)
            {
                cancellationToken.ThrowIfCancellationRequested();
                GetOrLoadImage(item);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The image already decoded for these bytes, or null; never decodes.
    /// </summary>
    public static ImageSource? GetCachedByteImage(byte[] bytes)
    {
        return ByteImageCache.TryGetValue(bytes, out var reference) && reference.TryGetTarget(out var image)
            ? image
            : null;
    }

    private static ImageSource? GetOrLoadImage(byte[] bytes)
    {
        var cached = GetCachedByteImage(bytes);
        if (cached is not null)
        {
            return cached;
        }

        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var image = Decode(stream);
            ByteImageCache.AddOrUpdate(bytes, new WeakReference<ImageSource>(image));
            return image;
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource? GetOrLoadImage(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                // Not a file: an http(s) or pack URI is handed to WPF, which loads it itself.
                return Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile
                    ? GetOrLoadUriImage(uri)
                    : null;
            }

            var info = new FileInfo(path);
            var cacheKey = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (PathImageCache.TryGetValue(cacheKey, out var reference) && reference.TryGetTarget(out var cached))
            {
                return cached;
            }

            // The sharing flags let other processes keep writing, renaming or deleting the file.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var image = Decode(stream);
            PathImageCache[cacheKey] = new WeakReference<ImageSource>(image);
            return image;
        }
        catch
        {
            return null;
        }
    }

    private static ImageSource GetOrLoadUriImage(Uri uri)
    {
        var cacheKey = uri.AbsoluteUri;
        if (PathImageCache.TryGetValue(cacheKey, out var reference) && reference.TryGetTarget(out var cached))
        {
            return cached;
        }

        // Not frozen: a remote image is still downloading when EndInit returns.
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = ThumbnailDecodeWidth;
        bitmap.UriSource = uri;
        bitmap.EndInit();
        PathImageCache[cacheKey] = new WeakReference<ImageSource>(bitmap);
        return bitmap;
    }

    /// <summary>
    /// Decodes at most 640 pixels wide, never scaling a narrower image up, and freezes the result
    /// so it can be used from any thread.
    /// </summary>
    private static BitmapImage Decode(Stream stream)
    {
        var pixelWidth = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None)
            .Frames[0].PixelWidth;
        stream.Position = 0;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream can be disposed after.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        if (pixelWidth > ThumbnailDecodeWidth)
        {
            bitmap.DecodePixelWidth = ThumbnailDecodeWidth;
        }

        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
