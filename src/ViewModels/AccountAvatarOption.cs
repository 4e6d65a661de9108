/*
 * Holds one selectable avatar choice: a fixed key and image source, plus a selection flag written
 * through the base class's SetProperty.
 */
using evvoVel.Core;

namespace evvoVel.ViewModels;

public sealed class AccountAvatarOption : ViewModelBase
{
    private bool _isSelected;

    public AccountAvatarOption(string key, string imageSource)
    {
        Key = key;
        ImageSource = imageSource;
    }

    public string Key { get; }
    public string ImageSource { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
