/*
 * One export category option carrying a key, a name and a count; IsSelected starts true and is
 * written through the base class SetProperty.
 */
using evvoVel.Core;

namespace evvoVel.Models;

public sealed class ExportCategoryOption : ViewModelBase
{
    private bool _isSelected;

    public ExportCategoryOption(string key, string name, int count)
    {
        Key = key;
        Name = name;
        Count = count;
        _isSelected = true;
    }

    public string Key { get; }

    public string Name { get; }

    public int Count { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
