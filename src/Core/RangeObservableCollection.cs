/*
 * ReplaceAll copies the new items into a list and returns early if they match the current contents
 * by default equality. Otherwise it rewrites the inner Items list without per-item events and then
 * raises the Count and indexer changes along with a Reset.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace evvoVel.Core;

// Replacing the contents raises one bulk reset event instead of one update per item.
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Copying first keeps the method working even when items enumerates this collection, which
        // is cleared below.
        var newItems = items.ToList();
        if (this.SequenceEqual(newItems))
        {
            return;
        }

        this.Items.Clear();
        foreach (var item in newItems)
        {
            this.Items.Add(item);
        }

        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
