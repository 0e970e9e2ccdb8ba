using System.Collections.ObjectModel;

namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// An ObservableCollection that adds a batch of items with one Reset notification, so a bound
/// list redraws once per batch instead of once per item.
/// </summary>
public class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        foreach (var item in items)
        {
            Items.Add(item);
        }
        OnPropertyChanged(EventArgsCache.CountPropertyChanged);
        OnPropertyChanged(EventArgsCache.IndexerPropertyChanged);
        OnCollectionChanged(EventArgsCache.ResetCollectionChanged);
    }
}
