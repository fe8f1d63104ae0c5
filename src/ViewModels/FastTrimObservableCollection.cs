using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CncController.ViewModels;

/// <summary>
/// ObservableCollection that can drop a block of items from its start with a single Reset
/// notification instead of one Remove notification per item (the log list trims in chunks).
/// </summary>
public class FastTrimObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>Removes the first <paramref name="count"/> items and raises one Reset.</summary>
    public void RemoveRangeAtStart(int count)
    {
        count = Math.Min(count, Items.Count);
        if (count <= 0) return;
        if (Items is List<T> list) list.RemoveRange(0, count);
        else for (int i = 0; i < count; i++) Items.RemoveAt(0);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
