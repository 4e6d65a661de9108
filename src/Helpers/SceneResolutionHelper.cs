/*
 * Formats image pixel sizes as "W × H (a:b)" with a reduced ratio, or "-" when nothing can be
 * read. Folder trees, single files, byte arrays and zip streams all go through
 * TryReadImageDimensions(Stream), which decodes the first frame with WPF's BitmapDecoder. The
 * folder and zip variants keep the image with the largest pixel area. A file that cannot be read
 * is skipped instead of failing the whole call.
 */
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Imaging;

namespace evvoVel.Helpers;

public static class SceneResolutionHelper
{
    /// <summary>
    /// Only these extensions, compared case-insensitively, are ever opened.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp"
    };

    private readonly record struct ImageDimensions(int Width, int Height)
    {
        /// <summary>
        /// Using long keeps the product from overflowing int for very large images.
        /// </summary>
        public long Area => (long)Width * Height;
    }

    public static string GetLargestImageResolution(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return "-";
        }

        ImageDimensions? largestImage = null;

        foreach (var imagePath in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            if (!SupportedImageExtensions.Contains(Path.GetExtension(imagePath)))
            {
                continue;
            }

            var imageDimensions = TryReadImageDimensions(imagePath);
            if (imageDimensions == null)
            {
                continue;
            }

            // Strict greater-than means ties keep the first image found in enumeration order.
            if (largestImage == null || imageDimensions.Value.Area > largestImage.Value.Area)
            {
                largestImage = imageDimensions;
            }
        }

        return largestImage == null
            ? "-"
            : FormatResolution(largestImage.Value.Width, largestImage.Value.Height);
    }

    public static string GetResolutionFromImageFile(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return "-";
        }

        if (TryReadImageDimensions(imagePath) is not { } dimensions)
        {
            return "-";
        }

        return FormatResolution(dimensions.Width, dimensions.Height);
    }

    public static string GetResolutionFromImageBytes(byte[] imageBytes)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            return "-";
        }

        using var stream = new MemoryStream(imageBytes, writable: false);
        var imageDimensions = TryReadImageDimensions(stream);

        return imageDimensions == null
            ? "-"
            : FormatResolution(imageDimensions.Value.Width, imageDimensions.Value.Height);
    }

    public static string GetLargestImageResolutionFromZip(Stream zipStream)
    {
        // Rewinding lets a stream that was already read be scanned from the start. leaveOpen
        // leaves the stream with the caller.
        if (zipStream.CanSeek)
        {
            zipStream.Position = 0;
        }

        ImageDimensions? largestImage = null;
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);

        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped here.
            if (string.IsNullOrWhiteSpace(entry.Name) ||
                !SupportedImageExtensions.Contains(Path.GetExtension(entry.Name)))
            {
                continue;
            }

            var imageDimensions = TryReadImageDimensions(entry);
            if (imageDimensions == null)
            {
                continue;
            }

            if (largestImage == null || imageDimensions.Value.Area > largestImage.Value.Area)
            {
                largestImage = imageDimensions;
            }
        }

        return largestImage == null
            ? "-"
            : FormatResolution(largestImage.Value.Width, largestImage.Value.Height);
    }

    private static ImageDimensions? TryReadImageDimensions(string imagePath)
    {
        try
        {
            // FileShare.ReadWrite allows reading files that other processes have open for writing.
            using var stream = new FileStream(
                imagePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            return TryReadImageDimensions(stream);
        }
        catch
        {
            return null;
        }
    }

    private static ImageDimensions? TryReadImageDimensions(Stream stream)
    {
        try
        {
            // OnLoad reads the image during Create, so the caller can dispose the stream
            // afterwards.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            var frame = decoder.Frames.FirstOrDefault();

            return frame is null || frame.PixelWidth <= 0 || frame.PixelHeight <= 0
                ? null
                : new ImageDimensions(frame.PixelWidth, frame.PixelHeight);
        }
        catch
        {
            return null;
        }
    }

    private static ImageDimensions? TryReadImageDimensions(ZipArchiveEntry entry)
    {
        try
        {
            using var imageStream = entry.Open();
            using var buffer = new MemoryStream();
            // The decoder is given a seekable in-memory copy of the entry, starting from position
            // 0.
            imageStream.CopyTo(buffer);
            buffer.Position = 0;

            return TryReadImageDimensions(buffer);
        }
        catch
        {
            return null;
        }
    }

    private static string FormatResolution(int width, int height)
    {
        // 1920×1080 has a divisor of 120, giving 16:9. Swapped, it gives 9:16.
        var divisor = GreatestCommonDivisor(width, height);
        var ratioWidth = divisor > 0 ? width / divisor : width;
        var ratioHeight = divisor > 0 ? height / divisor : height;

        return $"{width} × {height} ({ratioWidth}:{ratioHeight})";
    }

    /// <summary>
    /// This is Euclid's algorithm. (1920,1080) goes to (1080,840), (840,240), (240,120), (120,0),
    /// and returns 120.
    /// </summary>
    private static int GreatestCommonDivisor(int left, int right)
    {
        left = Math.Abs(left);
        right = Math.Abs(right);

        while (right != 0)
        {
            var next = right;
            right = left % right;
            left = next;
        }

        return left;
    }
}
