/*
 * A multi-binding converter that returns whether the tag in values[0] appears in the collection in
 * values[1]. Matching ignores case and treats XR and 3D as the same. Non-string items are ignored,
 * bad inputs return false, and only one-way conversion is supported.
 */
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace evvoVel.Helpers;

public class TagSelectionConverter : IMultiValueConverter
{
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not string tag || values[1] is not IEnumerable selectedTags)
        {
            return false;
        }

        var normalizedTag = NormalizeTag(tag);
        return selectedTags
            .OfType<string>()
            .Any(item => string.Equals(NormalizeTag(item), normalizedTag, StringComparison.OrdinalIgnoreCase));
    }

    public object[] ConvertBack(
        object value,
        Type[] targetTypes,
        object parameter,
        CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static string NormalizeTag(string tag)
    {
        // The replacement ignores case and applies anywhere in the text, so "xr studio" matches
        // "3D Studio".
        return tag.Replace("XR", "3D", StringComparison.OrdinalIgnoreCase);
    }
}
