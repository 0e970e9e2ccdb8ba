// Stand-in for Realm: list properties, queries and collection notifications, written from the callers in this repository; not the library's code.
using System.Collections;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Realms;

public interface IRealmCollection<T> : IReadOnlyList<T>
{
}

/// <summary>
/// Indices of a collection change. The stand-in always passes null instead ("reload everything"),
/// which every caller handles.
/// </summary>
public class ChangeSet
{
    public int[] InsertedIndices { get; } = [];

    public int[] ModifiedIndices { get; } = [];

    public int[] DeletedIndices { get; } = [];
}

public delegate void NotificationCallbackDelegate<T>(IRealmCollection<T> sender, ChangeSet? changes);

public static class CollectionExtensions
{
    /// <summary>
    /// Calls back once right away and then after each write that changes the list or one of its
    /// objects (their embedded objects included), always with a null change set. Dispose to stop.
    /// </summary>
    public static IDisposable SubscribeForNotifications<T>(this IList<T> list, NotificationCallbackDelegate<T> callback)
    {
        if (list is not RealmList<T> { Owner.Realm: { } realm } realmList)
        {
            throw new InvalidOperationException("Only lists of stored objects send notifications.");
        }
        return realm.Subscribe(realmList, () => callback(realmList, null));
    }
}

internal interface IRealmList
{
    object?[] Items { get; }

    void Reset(object?[] items);
}

/// <summary>
/// A list property of a model. Each change swaps in a new array, so a thread enumerating the list
/// while another writes sees a consistent copy.
/// </summary>
internal sealed class RealmList<T>(RealmObjectBase owner) : IList<T>, IRealmCollection<T>, IRealmList
{
    private T[] items = [];

    public RealmObjectBase Owner => owner;

    public int Count => items.Length;

    public bool IsReadOnly => false;

    object?[] IRealmList.Items => [.. items.Cast<object?>()];

    public T this[int index]
    {
        get => items[index];
        set => Change(list => list[index] = value);
    }

    public void Add(T item) => Change(list => list.Add(item));

    public void Insert(int index, T item) => Change(list => list.Insert(index, item));

    public void RemoveAt(int index) => Change(list => list.RemoveAt(index));

    public bool Remove(T item)
    {
        var index = IndexOf(item);
        if (index >= 0)
        {
            RemoveAt(index);
        }
        return index >= 0;
    }

    public void Clear() => items = [];

    public int IndexOf(T item) => Array.IndexOf(items, item);

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    void IRealmList.Reset(object?[] values) => items = [.. values.Cast<T>()];

    private void Change(Action<List<T>> change)
    {
        var list = items.ToList();
        change(list);
        items = [.. list];
    }
}

/// <summary>
/// A live query (All, backlinks): each use reads the store as it is then. Written by Newtonsoft as
/// an empty object, so serialising a model does not walk the store through its backlinks.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
internal sealed class LiveQuery<T>(Func<IEnumerable<T>> source) : IQueryable<T>
{
    public Type ElementType => typeof(T);

    public Expression Expression => source().AsQueryable().Expression;

    public IQueryProvider Provider => source().AsQueryable().Provider;

    public IEnumerator<T> GetEnumerator() => source().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
