/*
 * Holds one category's counts as a selectable row for data binding. Setting IsSelected to a new
 * value raises PropertyChanged and then calls the owner's callback, so the owner can recompute
 * state that covers all rows.
 */
using System.ComponentModel;

namespace evvoVel.Views;

public sealed class EncryptLibraryCategoryOption : INotifyPropertyChanged
{
    private readonly Action _selectionChanged;
    private bool _isSelected = true;

    public EncryptLibraryCategoryOption(
        EncryptLibraryCategoryInfo category,
        Action selectionChanged)
    {
        Name = category.Name;
        PendingCount = category.PendingCount;
        ExistingCount = category.ExistingCount;
        _selectionChanged = selectionChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }

    public int PendingCount { get; }

    public int ExistingCount { get; }

    public string PendingText => $"待加密 {PendingCount}";

    public string ExistingText => $"已有 {ExistingCount}";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(IsSelected)));
            // This runs after the field is updated, so an owner that re-reads every option already
            // sees the new value.
            _selectionChanged();
        }
    }
}
