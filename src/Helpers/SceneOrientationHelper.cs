using System.Text.RegularExpressions;

namespace evvoVel.Helpers;

/// <summary>Reads a scene's width and height from its resolution text ("1920 × 1080 (16:9)" or "1920x1080").</summary>
public static class SceneOrientationHelper
{
    private static readonly Regex DimensionsPattern = new(@"(\d+)\s*[x×X*]\s*(\d+)", RegexOptions.Compiled);

    public static bool TryGetDimensions(string? resolution, out int width, out int height)
    {
        width = 0;
        height = 0;
        var match = string.IsNullOrWhiteSpace(resolution) ? null : DimensionsPattern.Match(resolution);
        return match is { Success: true } &&
               int.TryParse(match.Groups[1].Value, out width) &&
               int.TryParse(match.Groups[2].Value, out height) &&
               width > 0 && height > 0;
    }

    /// <summary>
    /// Null when the term names no orientation; otherwise whether the resolution has that
    /// orientation (false when it cannot be read).
    /// </summary>
    public static bool? MatchesSearch(string? resolution, string searchTerm)
    {
        int? wanted = searchTerm.Trim().ToLowerInvariant() switch
        {
            "竖屏" or "竖版" or "portrait" or "vertical" => 1,
            "横屏" or "横版" or "landscape" or "horizontal" => -1,
            "方形" or "square" => 0,
            _ => null
        };
        if (wanted is null)
        {
            return null;
        }

        return TryGetDimensions(resolution, out var width, out var height) &&
               Math.Sign(height - width) == wanted;
    }
}
