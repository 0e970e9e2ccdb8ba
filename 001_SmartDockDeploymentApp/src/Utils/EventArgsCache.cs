using System.ComponentModel;
using System.Collections.Specialized;

namespace SmartDockDeploymentApp.Utils;

/// <summary>
/// Cached EventArgs instances to reduce GC pressure and improve performance.
/// These static instances are reused across the application instead of creating new ones.
/// </summary>
internal static class EventArgsCache
{
    /// <summary>
    /// Cached PropertyChangedEventArgs for Count property changed
    /// </summary>
    internal static readonly PropertyChangedEventArgs CountPropertyChanged = 
        new PropertyChangedEventArgs("Count");
    
    /// <summary>
    /// Cached PropertyChangedEventArgs for indexer property changed
    /// </summary>
    internal static readonly PropertyChangedEventArgs IndexerPropertyChanged = 
        new PropertyChangedEventArgs("Item[]");
    
    /// <summary>
    /// Cached NotifyCollectionChangedEventArgs for Reset action
    /// Used when the collection has been completely reset (Clear operation)
    /// </summary>
    internal static readonly NotifyCollectionChangedEventArgs ResetCollectionChanged = 
        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
}
