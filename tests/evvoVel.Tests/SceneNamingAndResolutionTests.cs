/*
 * Checks the helpers behind scene naming, resolution text, orientation and tags, and the
 * properties of VirtualSet that are derived from them. All inputs are fixed, and the only file
 * system input is a folder path that does not exist.
 */
using evvoVel.Helpers;
using evvoVel.Models;
using Xunit;

namespace evvoVel.Tests;

public class SceneNamingAndResolutionTests
{
    /// <summary>
    /// A leading number is dropped only when a space follows it, so "81InfoCorner" stays whole. " -
    /// " and "_" become one space and outer spaces are trimmed, which leaves whitespace alone as an
    /// empty string.
    /// </summary>
    [Theory]
    [InlineData("81 Info Corner", "Info Corner")]
    [InlineData("211 The Embrace - Left", "The Embrace Left")]
    [InlineData("  TheEmbrace_Left ", "TheEmbrace Left")]
    [InlineData("81InfoCorner", "81InfoCorner")]
    [InlineData("   ", "")]
    public void Normalize_strips_the_id_prefix_and_collapses_separators(string raw, string expected)
    {
        Assert.Equal(expected, VirtualSetNameNormalizer.Normalize(raw));
    }

    [Fact]
    public void Equivalence_and_containment_follow_the_normalized_names()
    {
        Assert.True(VirtualSetNameNormalizer.AreEquivalent("81 Info-Corner", "info corner"));
        // Two names that both normalize to empty are not equivalent.
        Assert.False(VirtualSetNameNormalizer.AreEquivalent("", " "));
        Assert.True(VirtualSetNameNormalizer.ContainsEquivalent("Sets/211 The Embrace - Left", "The Embrace"));
        // A search term that normalizes to empty matches nothing.
        Assert.False(VirtualSetNameNormalizer.ContainsEquivalent("anything", " - "));
    }

    /// <summary>
    /// Both the spaced "×" form and a plain "x" are read, and a zero width fails. The expected
    /// width and height are only compared when parsing succeeds.
    /// </summary>
    [Theory]
    [InlineData("1920 × 1080 (16:9)", true, 1920, 1080)]
    [InlineData("1080x1920", true, 1080, 1920)]
    [InlineData("-", false, 0, 0)]
    [InlineData("0x1080", false, 0, 1080)]
    public void Dimensions_are_read_from_both_resolution_forms(string text, bool ok, int width, int height)
    {
        Assert.Equal(ok, SceneOrientationHelper.TryGetDimensions(text, out var w, out var h));
        if (ok)
        {
            Assert.Equal((width, height), (w, h));
        }
    }

    [Fact]
    public void An_orientation_term_decides_the_search_and_other_terms_give_null()
    {
        // MatchesSearch gives true or false when the term names an orientation, false when the
        // resolution is unknown, and null for any other term such as "news".
        Assert.True(SceneOrientationHelper.MatchesSearch("1080 × 1920 (9:16)", "竖屏"));
        Assert.False(SceneOrientationHelper.MatchesSearch("1920 × 1080 (16:9)", "portrait"));
        Assert.True(SceneOrientationHelper.MatchesSearch("1920x1080", "Landscape"));
        Assert.False(SceneOrientationHelper.MatchesSearch("-", "横屏"));
        Assert.Null(SceneOrientationHelper.MatchesSearch("1920x1080", "news"));
    }

    [Fact]
    public void Missing_images_give_the_placeholder_resolution()
    {
        // A folder path that does not exist and an empty byte array both give "-".
        Assert.Equal("-", SceneResolutionHelper.GetLargestImageResolution(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        Assert.Equal("-", SceneResolutionHelper.GetResolutionFromImageBytes(Array.Empty<byte>()));
    }

    [Fact]
    public void A_scene_reads_its_orientation_from_the_resolution()
    {
        var set = new VirtualSet { Resolution = "1080 × 1920 (9:16)" };
        Assert.True(set.IsPortrait);
        Assert.Equal("竖屏", set.OrientationText);

        // Whitespace set as a resolution reads back as "-", and the orientation then cannot be
        // read from it.
        set.Resolution = "  ";
        Assert.Equal("-", set.Resolution);
        Assert.Equal("未识别", set.OrientationText);
    }

    [Fact]
    public void Tags_are_trimmed_deduplicated_and_split_on_every_separator()
    {
        var set = new VirtualSet();
        // After trimming, the first two entries are the same tag and count once, and the empty
        // entry is dropped.
        set.SetTags(new[] { " 新闻 ", "新闻", "", "Sport" });
        Assert.Equal("新闻 | Sport", set.TagSummary);
        Assert.Equal(new[] { "新闻", "Sport" }, set.Tags);
        // SplitTags splits on a full-width comma as well as on a space.
        Assert.Equal(new[] { "a", "b", "c" }, VirtualSet.SplitTags("a，b c"));
    }

    [Fact]
    public void Category_drops_type_names_and_hot_ors_the_cloud_mark()
    {
        // A value that is a dotted type name is cleared to empty.
        var set = new VirtualSet { Category = " evvoVel.Models.CategoryItem " };
        Assert.Equal(string.Empty, set.Category);

        // The cloud mark is ORed in, so IsHot stays true even after it is set to false.
        set.IsCloudHot = true;
        set.IsHot = false;
        Assert.True(set.IsHot);
        Assert.Equal("HOT", set.HotGlyph);
    }
}
