/*
 * Shows one preview window for either an image or a video. Images are chosen in OnLoaded from a
 * package's embedded preview, then raw bytes, then a local path or an https or loopback http
 * address; they are decoded on a worker thread, frozen and shown on the UI thread. Decoded images
 * are cached statically across windows: byte arrays by reference in a small oldest-first cache,
 * and paths, packages and addresses as weak references keyed by identity and, for files, size and
 * write time. A video plays muted, and a 10-second timer swaps it for an error message if playback
 * has not started. Closing cancels the load token, stops the video and clears the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using evvoVel.Helpers;
using evvoVel.Services;

namespace evvoVel.Views;

public partial class PreviewImageWindow : Window
{
    /// <summary>
    /// Width cap applied only to images whose encoded data exceeds LargePreviewThresholdBytes;
    /// height follows the aspect ratio.
    /// </summary>
    private const int DetailDecodeWidth = 1920;
    private const int ThumbnailDecodeWidth = 640;
    /// <summary>
    /// 2 MiB, i.e. 2,097,152 bytes; a file or array larger than this is decoded at no more than
    /// 1920 pixels wide, anything at or below it at full size.
    /// </summary>
    private const int LargePreviewThresholdBytes = 2 * 1024 * 1024;
    private const int MaximumBytePreviewCacheEntries = 4;
    /// <summary>
    /// Keys compare by reference, so only the very same array instance hits; two arrays with equal
    /// contents are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<byte[], CachedPreview> ByteImageCache = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Insertion order used for eviction; a cache hit does not move its key, so the oldest added
    /// array goes first, not the least recently used.
    /// </summary>
    private static readonly ConcurrentQueue<byte[]> ByteImageCacheOrder = new();
    /// <summary>
    /// Values are weak references, so an image no window still uses can be collected and is then
    /// decoded again on the next request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<ImageSource>> PathImageCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient PreviewHttpClient = new();
    /// <summary>
    /// Cancelled in OnClosed; the image loader checks it after decoding so a result for a closed
    /// window is dropped.
    /// </summary>
    private readonly CancellationTokenSource _loadCancellation = new();

    private readonly byte[] _imageBytes;
    private readonly string _imagePath = string.Empty;
    private readonly string _packagePath;
    private readonly string _videoPath;
    /// <summary>
    /// Set only by the byte-array constructor; when true, OnLoaded skips decoding altogether.
    /// </summary>
    private readonly bool _cachedImageIsFullResolution;
    private DispatcherTimer? _videoPlaybackTimeoutTimer;
    private bool _videoPlaybackStarted;

    // 初始化图片预览窗口，并缓存传入的图片路径或图片数据。
    public PreviewImageWindow(string imagePath, string title)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Scene Preview" : title;
        _imagePath = imagePath;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public PreviewImageWindow(string imagePath, string title, string? packagePath)
        : this(imagePath, title)
    {
        // A null packagePath is stored as is; GetOrLoadPackageImage treats null or whitespace as
        // no package and returns null.
        _packagePath = packagePath!;
    }

    public PreviewImageWindow(byte[] imageBytes, string title)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Scene Preview" : title;
        _imageBytes = imageBytes;
        // If the converter already holds an image for this same array, it is shown at once and the
        // loading text is hidden before the window loads.
        var cachedImage = PathToImageSourceConverter.GetCachedByteImage(imageBytes);
        if (cachedImage is not null)
        {
            PreviewImage.Source = cachedImage;
            LoadingText.Visibility = Visibility.Collapsed;
            // The cached image counts as final only when narrower than 640 pixels, e.g. a
            // 500-pixel bitmap skips reloading, while one 640 or wider is still replaced by the
            // decode in OnLoaded.
            _cachedImageIsFullResolution = cachedImage is BitmapSource bitmapSource
                && bitmapSource.PixelWidth < ThumbnailDecodeWidth;
        }
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public PreviewImageWindow(string videoPath, string title, bool isVideo)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(title) ? "Video Preview" : title;
        // With isVideo false the video path is empty and the bytes stay null, so OnLoaded falls to
        // GetOrLoadImage with an empty path, gets null and leaves the loading text showing.
        _videoPath = isVideo ? videoPath : string.Empty;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    // 窗口首次显示后异步加载图片或视频，避免阻塞点击动作的回响。
    // 窗口加载完成后异步读取图片，限制大图解码尺寸，避免启动和滚动阶段卡死。
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_videoPath))
        {
            Activate();
            PreviewVideo.Visibility = Visibility.Visible;
            PreviewVideo.Source = new Uri(_videoPath, UriKind.RelativeOrAbsolute);
            // Ten-second deadline: if OnVideoOpened has not set _videoPlaybackStarted by then,
            // OnVideoPlaybackTimeout shows the error message.
            _videoPlaybackTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _videoPlaybackTimeoutTimer.Tick += OnVideoPlaybackTimeout;
            _videoPlaybackTimeoutTimer.Start();
            StartVideoPlayback();
            return;
        }

        if (_cachedImageIsFullResolution)
            return;

        // Runs on the thread pool so file reads, decoding and blocking downloads stay off the UI
        // thread; order is package preview first, then non-empty bytes, otherwise the path.
        var image = await Task.Run(() => GetOrLoadPackageImage(_packagePath) ?? (_imageBytes is { Length: > 0 } ? GetOrLoadImage(_imageBytes) : GetOrLoadImage(_imagePath)));
        // A window closed during the decode discards the result; a null image leaves the loading
        // text in place.
        if (_loadCancellation.IsCancellationRequested || image is null)
            return;

        PreviewImage.Source = image;
        LoadingText.Visibility = Visibility.Collapsed;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Closed -= OnClosed;
        // Signals the pending image load so its result is ignored when it completes.
        _loadCancellation.Cancel();
        StopVideoPlaybackTimeoutTimer();
        PreviewVideo.Stop();
        PreviewVideo.Source = null;
    }

    /// <summary>
    /// Restarts from the beginning, muted, and sets the started flag so the timeout handler and
    /// StartVideoPlayback stop acting.
    /// </summary>
    private void OnVideoOpened(object? sender, RoutedEventArgs e)
    {
        StopVideoPlaybackTimeoutTimer();
        LoadingText.Visibility = Visibility.Collapsed;
        PreviewVideo.Volume = 0;
        PreviewVideo.Position = TimeSpan.Zero;
        PreviewVideo.Play();
        _videoPlaybackStarted = true;
    }

    private void OnVideoFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        StopVideoPlaybackTimeoutTimer();
        PreviewVideo.Visibility = Visibility.Collapsed;
        LoadingText.Text = "视频无法播放，请确认系统支持该视频编码";
        LoadingText.Visibility = Visibility.Visible;
    }

    private void StartVideoPlayback()
    {
        // Does nothing without a video path, after close, or once playback has already started.
        if (string.IsNullOrWhiteSpace(_videoPath) || _loadCancellation.IsCancellationRequested || _videoPlaybackStarted)
            return;

        // An exception from starting playback shows the same message as a failed or timed-out
        // video.
        try
        {
            PreviewVideo.Volume = 0;
            PreviewVideo.Play();
        }
        catch
        {
            PreviewVideo.Visibility = Visibility.Collapsed;
            LoadingText.Text = "视频无法播放，请确认系统支持该视频编码";
            LoadingText.Visibility = Visibility.Visible;
            StopVideoPlaybackTimeoutTimer();
        }
    }

    private void OnVideoPlaybackTimeout(object? sender, EventArgs e)
    {
        // Playback already began before the deadline, so the timer is simply retired.
        if (_videoPlaybackStarted)
        {
            StopVideoPlaybackTimeoutTimer();
            return;
        }

        PreviewVideo.Visibility = Visibility.Collapsed;
        LoadingText.Text = "视频无法播放，请确认系统支持该视频编码";
        LoadingText.Visibility = Visibility.Visible;
        StopVideoPlaybackTimeoutTimer();
    }

    /// <summary>
    /// Safe to call repeatedly: after the first call the field is null and later calls return at
    /// once.
    /// </summary>
    private void StopVideoPlaybackTimeoutTimer()
    {
        if (_videoPlaybackTimeoutTimer is null)
            return;

        _videoPlaybackTimeoutTimer.Stop();
        // Detaching the handler and clearing the field means this timer can never fire again; a
        // new one is only made in OnLoaded.
        _videoPlaybackTimeoutTimer.Tick -= OnVideoPlaybackTimeout;
        _videoPlaybackTimeoutTimer = null;
    }

    // 字节数组预览优先复用ImageSource，避免重复点击时重新解码。
    private static ImageSource GetOrLoadImage(byte[] bytes)
    {
        if (ByteImageCache.TryGetValue(bytes, out var cached))
            return cached.Image;

        var image = new CachedPreview(LoadImage(bytes));
        // TryAdd fails if another thread stored the same array meanwhile; that stored image is
        // then returned, or this one if it was already evicted.
        if (ByteImageCache.TryAdd(bytes, image))
        {
            ByteImageCacheOrder.Enqueue(bytes);
            // Adding a fifth distinct array makes the count 5 > 4, so the oldest enqueued key is
            // dequeued and removed.
            while (ByteImageCache.Count > MaximumBytePreviewCacheEntries && ByteImageCacheOrder.TryDequeue(out var oldKey))
                ByteImageCache.TryRemove(oldKey, out _);
            return image.Image;
        }

        return ByteImageCache.TryGetValue(bytes, out cached) ? cached.Image : image.Image;
    }

    // 包文件预览优先读取包内存储的小尺寸缩略图，避免预览大图阻塞主界面。
    private static ImageSource? GetOrLoadPackageImage(string packagePath)
    {
        // Returning null lets OnLoaded fall back to the byte array or the image path.
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
            return null;

        try
        {
            var packageInfo = new FileInfo(packagePath);
            // The "package|" prefix keeps this key apart from the plain file key that
            // GetOrLoadImage builds for the same file; size and write time make a changed package
            // miss the cache.
            var cacheKey = $"package|{packageInfo.FullName}|{packageInfo.Length}|{packageInfo.LastWriteTimeUtc.Ticks}";
            if (PathImageCache.TryGetValue(cacheKey, out var cachedReference) && cachedReference.TryGetTarget(out var cached))
                return cached;

            var packageService = new RsvsPackageService();
            // The preview stored in the package metadata is tried first, and ReadPreviewImage only
            // if that yields no bytes or no decodable image.
            var metadataPreview = packageService.ReadMetadata(packagePath).PreviewImageBytes;
            var image = metadataPreview is { Length: > 0 } ? LoadImage(metadataPreview) : null;
            if (image is null)
            {
                var previewBytes = packageService.ReadPreviewImage(packagePath);
                image = previewBytes is { Length: > 0 } ? LoadImage(previewBytes) : null;
            }

            if (image is not null)
                PathImageCache[cacheKey] = new WeakReference<ImageSource>(image);
            return image;
        }
        catch
        {
            return null;
        }
    }

    // 磁盘文件预览优先使用缓存，网页临时文件只临时使用弱引用缓存，减少重复读取压力。
    private static ImageSource? GetOrLoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Only https addresses and http addresses on the loopback host are downloaded; any other
        // string, including a non-loopback http address, is then treated as a file path.
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps
                || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return LoadRemoteImage(uri);

        if (!File.Exists(path))
            return null;

        var info = new FileInfo(path);
        // Size and last write time in the key mean a file rewritten in place misses the cache and
        // is decoded afresh.
        var cacheKey = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (PathImageCache.TryGetValue(cacheKey, out var reference) && reference.TryGetTarget(out var cached))
            return cached;

        var image = LoadImage(path);
        if (image is not null)
            PathImageCache[cacheKey] = new WeakReference<ImageSource>(image);
        return image;
    }

    private static ImageSource? LoadRemoteImage(Uri uri)
    {
        // Keyed only by address, so a cached remote image is reused until its weak reference is
        // collected, even if the remote content changes.
        var cacheKey = uri.AbsoluteUri;
        if (PathImageCache.TryGetValue(cacheKey, out var reference) && reference.TryGetTarget(out var cached))
            return cached;

        try
        {
            // Blocks until the download finishes; this runs on the worker thread started in
            // OnLoaded, not on the UI thread.
            var bytes = PreviewHttpClient.GetByteArrayAsync(uri).GetAwaiter().GetResult();
            var image = LoadImage(bytes);
            if (image is not null)
                PathImageCache[cacheKey] = new WeakReference<ImageSource>(image);
            return image;
        }
        catch
        {
            // Network or decode errors yield null, leaving the loading text shown.
            return null;
        }
    }

    // 加载高清棚景预览时限制解码宽度，降低首次打开和滚动时的内存峰值。
    private static BitmapImage? LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            // ReadWrite and Delete sharing lets the file be opened while another process is
            // writing or deleting it.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Stream length decides the size cap, e.g. a 3 MB file is decoded at most 1920 pixels
            // wide.
            return LoadImage(stream, stream.Length > LargePreviewThresholdBytes);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage? LoadImage(byte[] bytes)
    {
        if (bytes.Length == 0)
            return null;

        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            return LoadImage(stream, bytes.Length > LargePreviewThresholdBytes);
        }
        catch
        {
            return null;
        }
    }

    // 统一解码图片流，并冻结BitmapImage方便在跨线程读取后复用。
    private static BitmapImage LoadImage(Stream stream, bool limitDecodeSize)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the entire stream during EndInit, so the callers can dispose their streams
        // as soon as this returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        if (limitDecodeSize)
            bitmap.DecodePixelWidth = DetailDecodeWidth;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread, which is needed because
        // it is decoded on the thread pool and displayed on the UI thread.
        bitmap.Freeze();
        return bitmap;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the click from travelling further before the window
        // closes.
        e.Handled = true;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>
    /// Wraps the image stored in the byte-array cache.
    /// </summary>
    private sealed record CachedPreview(ImageSource Image);
}
