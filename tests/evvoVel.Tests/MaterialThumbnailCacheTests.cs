using evvoVel.Services;
using Xunit;

namespace evvoVel.Tests;

public class MaterialThumbnailCacheTests
{
    [Fact]
    public void ThumbnailPathFollowsTheFileVersionNotTheExtensionCase()
    {
        var file = Path.Combine(Path.GetTempPath(), "clip.mp4");
        var written = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        // The scan passes ".mp4" and the cached asset ".MP4": both must find the same thumbnail.
        var path = MaterialThumbnailCacheService.GetThumbnailPath(file, 100, written, ".mp4");
        Assert.Equal(path, MaterialThumbnailCacheService.GetThumbnailPath(file, 100, written, ".MP4"));

        // An edited file (new size or write time) gets a new thumbnail.
        Assert.NotEqual(path, MaterialThumbnailCacheService.GetThumbnailPath(file, 101, written, ".mp4"));
        Assert.NotEqual(path, MaterialThumbnailCacheService.GetThumbnailPath(file, 100, written.AddSeconds(1), ".mp4"));

        // No thumbnail written yet: nothing to reuse.
        Assert.Null(MaterialThumbnailCacheService.GetExistingThumbnailPath(file, 100, written, ".mp4"));
    }
}
