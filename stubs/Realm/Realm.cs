// Stand-in for Realm: the store and its configuration, written from the callers in this repository; not the library's code.
// The store is the object graph in memory; each write that changes it saves it as JSON to the configured path.
using Newtonsoft.Json;

namespace Realms;

public class RealmConfiguration(string path)
{
    internal string DatabasePath { get; } = path;

    /// <summary>
    /// Called on opening with the file size and the bytes in use. A JSON file has no unused space,
    /// so both are the file size and there is nothing to compact.
    /// </summary>
    public Func<ulong, ulong, bool>? ShouldCompactOnLaunch { get; set; }

    /// <summary>When the file cannot be read as this store, it is deleted and the store starts empty.</summary>
    public bool ShouldDeleteIfMigrationNeeded { get; set; }
}

/// <summary>
/// Any thread may read and write (writes take turns on a lock). Notifications go to the
/// SynchronizationContext of the thread that opened the store (the UI thread in the app), or are
/// raised on the writing thread when it had none.
/// </summary>
public class Realm
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new StoreContractResolver(),
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        TypeNameHandling = TypeNameHandling.Auto,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
    };

    private readonly object gate = new();
    private readonly string path;
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly List<Subscription> subscriptions = [];
    private RealmObject[] rows = [];

    private Realm(RealmConfiguration configuration)
    {
        path = configuration.DatabasePath;
        if (File.Exists(path))
        {
            var size = (ulong)new FileInfo(path).Length;
            configuration.ShouldCompactOnLaunch?.Invoke(size, size);
            try
            {
                rows = JsonConvert.DeserializeObject<RealmObject[]>(File.ReadAllText(path), Settings) ?? [];
            }
            catch (JsonException) when (configuration.ShouldDeleteIfMigrationNeeded)
            {
                File.Delete(path);
            }
        }
        foreach (var item in Traverse().Keys)
        {
            item.Realm = this;
        }
    }

    /// <summary>The stored objects of their own (not embedded ones).</summary>
    internal RealmObject[] Rows => rows;

    /// <summary>Opens the store at the configuration's path with what an earlier run saved there.</summary>
    public static Realm GetInstance(RealmConfiguration configuration)
    {
        return new Realm(configuration);
    }

    /// <summary>The stored T whose primary key equals the key (an empty key is a key like any other).</summary>
    public T? Find<T>(string? primaryKey) where T : RealmObject
    {
        var key = ObjectSchema.Of(typeof(T)).PrimaryKey ?? throw new InvalidOperationException($"{typeof(T).Name} has no primary key.");
        return rows.OfType<T>().FirstOrDefault(item => Equals(key.GetValue(item), primaryKey));
    }

    /// <summary>A live query over the stored T.</summary>
    public IQueryable<T> All<T>() where T : RealmObject
    {
        return new LiveQuery<T>(() => rows.OfType<T>());
    }

    /// <summary>
    /// Stores the object and, when the write ends, everything it references. With update, an object
    /// already stored under the same primary key takes the new values and is returned instead.
    /// </summary>
    public T Add<T>(T obj, bool update = false) where T : RealmObject
    {
        var schema = ObjectSchema.Of(obj.GetType());
        var existing = schema.PrimaryKey is { } key
            ? rows.FirstOrDefault(item => item != obj && item.GetType() == obj.GetType() && Equals(key.GetValue(item), key.GetValue(obj)))
            : null;
        if (existing == null)
        {
            if (!rows.Contains(obj))
            {
                rows = [.. rows, obj];
            }
            return obj;
        }
        if (!update)
        {
            throw new InvalidOperationException($"A {typeof(T).Name} with primary key '{schema.PrimaryKey!.GetValue(obj)}' is already stored.");
        }
        foreach (var member in schema.Members)
        {
            member.Set(existing, member.Get(obj));
        }
        return (T)existing;
    }

    public void Remove(RealmObjectBase obj)
    {
        Remove([obj]);
    }

    public void RemoveAll<T>() where T : RealmObject
    {
        Remove([.. rows.OfType<T>()]);
    }

    public Task WriteAsync(Action action, CancellationToken cancellationToken = default)
    {
        return WriteAsync(() =>
        {
            action();
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Runs the function on the calling thread as one transaction: when it returns, its changes are
    /// kept, saved and notified; when it throws, the store is put back as it was.
    /// </summary>
    public Task<T> WriteAsync<T>(Func<T> function, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellationToken);
        }
        try
        {
            T result;
            Action? notify;
            lock (gate)
            {
                var before = Snapshot();
                try
                {
                    result = function();
                }
                catch
                {
                    Restore(before);
                    throw;
                }
                notify = Commit(before);
            }
            notify?.Invoke();
            return Task.FromResult(result);
        }
        catch (Exception e)
        {
            return Task.FromException<T>(e);
        }
    }

    internal IDisposable Subscribe(IRealmList list, Action callback)
    {
        var subscription = new Subscription(this, list, callback);
        lock (gate)
        {
            subscriptions.Add(subscription);
        }
        Dispatch(subscription.Notify);
        return subscription;
    }

    /// <summary>Removes the objects and clears every list entry and reference that points at them.</summary>
    private void Remove(RealmObjectBase[] objects)
    {
        foreach (var obj in objects)
        {
            obj.Removed = true;
        }
        rows = [.. rows.Where(row => !row.Removed)];
        foreach (var item in Traverse().Keys)
        {
            foreach (var member in ObjectSchema.Of(item.GetType()).Members)
            {
                var value = member.Get(item);
                if (member.IsList && ((object?[])value!).Any(IsRemoved))
                {
                    member.Set(item, ((object?[])value!).Where(x => !IsRemoved(x)).ToArray());
                }
                else if (!member.IsList && IsRemoved(value))
                {
                    member.Set(item, null);
                }
            }
        }
    }

    private static bool IsRemoved(object? value)
    {
        return value is RealmObjectBase { Removed: true };
    }

    /// <summary>Every object reachable from the stored ones, with the stored object that owns it.</summary>
    private Dictionary<RealmObjectBase, RealmObject> Traverse()
    {
        var found = new Dictionary<RealmObjectBase, RealmObject>(ReferenceEqualityComparer.Instance);
        void Visit(object? value, RealmObject owner)
        {
            if (value is not RealmObjectBase item || item.Removed)
            {
                return;
            }
            var row = item as RealmObject ?? owner;
            if (!found.TryAdd(item, row))
            {
                return;
            }
            foreach (var member in ObjectSchema.Of(item.GetType()).Members)
            {
                foreach (var linked in member.IsList ? (object?[])member.Get(item)! : [member.Get(item)])
                {
                    Visit(linked, row);
                }
            }
        }
        foreach (var row in rows)
        {
            Visit(row, row);
        }
        return found;
    }

    private (RealmObject[] Rows, Dictionary<RealmObjectBase, object?[]> Values) Snapshot()
    {
        var values = new Dictionary<RealmObjectBase, object?[]>(ReferenceEqualityComparer.Instance);
        foreach (var item in Traverse().Keys)
        {
            values[item] = [.. ObjectSchema.Of(item.GetType()).Members.Select(member => member.Get(item))];
        }
        return (rows, values);
    }

    private void Restore((RealmObject[] Rows, Dictionary<RealmObjectBase, object?[]> Values) before)
    {
        rows = before.Rows;
        foreach (var (item, values) in before.Values)
        {
            item.Removed = false;
            var members = ObjectSchema.Of(item.GetType()).Members;
            for (var i = 0; i < members.Count; i++)
            {
                members[i].Set(item, values[i]);
            }
        }
    }

    /// <summary>
    /// Stores what the write linked in, marks embedded objects it dropped as removed, saves the file
    /// and returns what raises the notifications (null when nothing changed).
    /// </summary>
    private Action? Commit((RealmObject[] Rows, Dictionary<RealmObjectBase, object?[]> Values) before)
    {
        var now = Traverse();
        var stored = rows.ToHashSet();
        rows = [.. rows, .. now.Keys.OfType<RealmObject>().Where(stored.Add)];
        var changed = new List<(RealmObjectBase Item, string Property)>();
        // Stored objects whose own or embedded values changed, and lists whose items changed.
        var touched = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var (item, row) in now)
        {
            item.Realm = this;
            if (!before.Values.TryGetValue(item, out var old))
            {
                touched.Add(row);
                continue;
            }
            var members = ObjectSchema.Of(item.GetType()).Members;
            for (var i = 0; i < members.Count; i++)
            {
                var value = members[i].Get(item);
                if (members[i].IsList ? ((object?[])value!).SequenceEqual((object?[])old[i]!) : Equals(value, old[i]))
                {
                    continue;
                }
                changed.Add((item, members[i].Name));
                touched.Add(row);
                if (members[i].IsList)
                {
                    touched.Add(members[i].Field.GetValue(item)!);
                }
            }
        }
        var dropped = before.Values.Keys.Where(item => !now.ContainsKey(item)).ToList();
        foreach (var item in dropped)
        {
            item.Removed = true;
        }
        if (touched.Count == 0 && dropped.Count == 0)
        {
            return null;
        }
        Save();
        var due = subscriptions.Where(s => touched.Contains(s.List) || s.List.Items.Any(item => item != null && touched.Contains(item))).ToArray();
        if (changed.Count == 0 && due.Length == 0)
        {
            return null;
        }
        return () => Dispatch(() =>
        {
            foreach (var (item, property) in changed)
            {
                item.RaisePropertyChanged(property);
            }
            foreach (var subscription in due)
            {
                subscription.Notify();
            }
        });
    }

    private void Save()
    {
        File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(rows, typeof(RealmObject[]), Settings));
        File.Move(path + ".tmp", path, true);
    }

    private void Dispatch(Action action)
    {
        if (context == null)
        {
            action();
        }
        else
        {
            context.Post(_ => action(), null);
        }
    }

    private sealed class Subscription(Realm realm, IRealmList list, Action callback) : IDisposable
    {
        private volatile bool disposed;

        public IRealmList List => list;

        public void Notify()
        {
            if (!disposed)
            {
                callback();
            }
        }

        public void Dispose()
        {
            disposed = true;
            lock (realm.gate)
            {
                realm.subscriptions.Remove(this);
            }
        }
    }
}
