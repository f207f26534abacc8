using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;

namespace TVBrowser.Utility;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that can be repopulated without
/// notifying per item. Adding items one at a time raises one event per
/// element; on a list of several thousand that is thousands of redraws.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Empties the collection and fills it, reporting the change once.
    ///
    /// <see cref="NotifyCollectionChangedAction.Reset"/> tells a view to
    /// re-evaluate the whole source.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is modifying the collection, as the base Add
        // would.
        CheckReentrancy();

        // Items is the inner list, so writing to it raises no per-item events; the three
        // notifications below stand in for them all.
        Items.Clear();
        foreach (var i in items) Items.Add(i);

        // The indexer is a property of its own, Binding.IndexerName.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs(Binding.IndexerName));
        // Reset is the only action that needs no item list or index, which suits a wholesale
        // replacement.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
