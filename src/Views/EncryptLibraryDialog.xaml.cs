/*
 * A modal window for choosing which categories to encrypt and whether originals move to backup.
 * The static ShowDialog builds the window with options sorted by name. It returns a selection only
 * when the user confirms. The "select all" flag and the per-category flags keep each other in
 * step: setting the flag pushes its value to every option, and each option's callback recomputes
 * the flag from all options. Confirming keeps only selected categories that still have pending
 * work.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace evvoVel.Views;

/// <summary>
/// Result of a confirmed dialog; the name set is built with OrdinalIgnoreCase, so lookups ignore
/// letter case.
/// </summary>
public sealed record EncryptLibrarySelection(
    IReadOnlySet<string> CategoryNames,
    bool MoveOriginalToBackup);

public partial class EncryptLibraryDialog : Window, System.ComponentModel.INotifyPropertyChanged
{
    private bool _moveOriginalToBackup;
    private bool _areAllCategoriesSelected = true;

    private EncryptLibraryDialog(IEnumerable<EncryptLibraryCategoryInfo> categories)
    {
        Categories = new ObservableCollection<EncryptLibraryCategoryOption>(
            categories
                .OrderBy(category => category.Name, StringComparer.CurrentCulture)
                .Select(category => new EncryptLibraryCategoryOption(
                    category,
                    OnCategorySelectionChanged)));
        // Totals are taken once over all categories, whatever is selected, and never change
        // afterwards.
        PendingCount = Categories.Sum(category => category.PendingCount);
        ExistingCount = Categories.Sum(category => category.ExistingCount);

        InitializeComponent();
        DataContext = this;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<EncryptLibraryCategoryOption> Categories { get; }

    public int PendingCount { get; }

    public int ExistingCount { get; }

    public bool AreAllCategoriesSelected
    {
        get => _areAllCategoriesSelected;
        set
        {
            if (_areAllCategoriesSelected == value)
            {
                return;
            }

            _areAllCategoriesSelected = value;
            OnPropertyChanged();
            // Options already holding the value return early in their setter and raise no
            // callback.
            foreach (var category in Categories)
            {
                category.IsSelected = value;
            }
        }
    }

    public bool MoveOriginalToBackup
    {
        get => _moveOriginalToBackup;
        set
        {
            _moveOriginalToBackup = value;
            OnPropertyChanged();
        }
    }

    public EncryptLibrarySelection? Selection { get; private set; }

    public static EncryptLibrarySelection? ShowDialog(
        Window? owner,
        IEnumerable<EncryptLibraryCategoryInfo> categories)
    {
        var dialog = new EncryptLibraryDialog(categories);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        // Only OnConfirmClick sets DialogResult to true; Cancel or closing the window yields null.
        return dialog.ShowDialog() == true ? dialog.Selection : null;
    }

    private void OnCategorySelectionChanged()
    {
        // All returns true for an empty list, so with no categories the flag reads as all
        // selected.
        var allSelected = Categories.All(category => category.IsSelected);
        if (_areAllCategoriesSelected != allSelected)
        {
            _areAllCategoriesSelected = allSelected;
            OnPropertyChanged(nameof(AreAllCategoriesSelected));
        }
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // A ticked category with PendingCount 0 is dropped; ticking only such categories leaves
        // the set empty and shows the message instead of closing.
        var selected = Categories
            .Where(category => category.IsSelected && category.PendingCount > 0)
            .Select(category => category.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "请至少选择一个有待加密场景的分类。", "选择加密范围",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Selection = new EncryptLibrarySelection(selected, MoveOriginalToBackup);
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
