using System.Text.RegularExpressions;

namespace evvoVel.Helpers;

/// <summary>
/// Workspace XMLs identify sets with the author's own naming (e.g.
/// "InfoCorner-1" or "TheEmbrace-Left"), while Virtual Set Editor projects
/// are named with their numeric ID prefix ("81 Info Corner" or
/// "211 The Embrace - Left"). Every matching path in the app therefore needs
/// to compare *normalized* forms instead of raw strings: the numeric ID
/// prefix is stripped and separator punctuation (-, _, whitespace) is
/// collapsed to a single space.
/// </summary>
public static partial class VirtualSetNameNormalizer
{
    [GeneratedRegex(@"^\d+\s+")]
    private static partial Regex LeadingNumberRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiSpaceRegex();

    public static string Normalize(string name)
    {
        // Null, empty and whitespace names all normalize to an empty string.
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Trimmed first so a leading ID like "  81 Info" is still stripped by the anchored regex.
        var normalized = name.Trim();
        // Only digits followed by whitespace are removed, so "81InfoCorner" keeps its digits.
        normalized = LeadingNumberRegex().Replace(normalized, string.Empty);
        normalized = normalized
            .Replace('-', ' ')
            .Replace('_', ' ');
        // Collapses runs left by replaced separators, e.g. "The Embrace - Left" becomes "The
        // Embrace Left".
        normalized = MultiSpaceRegex().Replace(normalized, " ");

        // Trimmed again because a leading or trailing separator became a space.
        return normalized.Trim();
    }

    /// <summary>
    /// True when both names refer to the same set after normalization
    /// (ignoring case).
    /// </summary>
    public static bool AreEquivalent(string a, string b)
    {
        var normalizedA = Normalize(a);
        var normalizedB = Normalize(b);

        // Two empty names are never treated as the same set.
        return normalizedA.Length > 0
            && normalizedB.Length > 0
            && string.Equals(normalizedA, normalizedB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when one normalized name contains the other. Used for muting,
    /// where Virtual Sets (New) stores either the bare name or the path it
    /// derived it from in the muted-set list.
    /// </summary>
    public static bool ContainsEquivalent(string haystack, string needle)
    {
        var normalizedNeedle = Normalize(needle);
        if (normalizedNeedle.Length == 0)
        {
            return false;
        }

        // Matches in both directions, so either string may be the longer one.
        var normalizedHaystack = Normalize(haystack);

        // An empty haystack is contained in any needle, so it returns true for any non-empty
        // needle.
        return normalizedHaystack.Contains(normalizedNeedle, StringComparison.OrdinalIgnoreCase)
            || normalizedNeedle.Contains(normalizedHaystack, StringComparison.OrdinalIgnoreCase);
    }
}
