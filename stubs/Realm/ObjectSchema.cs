// Stand-in for Realm: what each model stores, read from its properties, and how the store file is written, written from the callers in this repository; not the library's code.
using System.Collections.Concurrent;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Realms;

/// <summary>A stored property: an auto-property of the model that is neither [Ignored] nor a backlink.</summary>
internal sealed record Member(string Name, string JsonName, FieldInfo Field, bool IsList)
{
    /// <summary>The value; for a list, a copy of its items.</summary>
    public object? Get(RealmObjectBase item)
    {
        return IsList ? ((IRealmList)Field.GetValue(item)!).Items : Field.GetValue(item);
    }

    public void Set(RealmObjectBase item, object? value)
    {
        if (IsList)
        {
            ((IRealmList)Field.GetValue(item)!).Reset((object?[])value!);
        }
        else
        {
            Field.SetValue(item, value);
        }
    }
}

internal sealed class ObjectSchema
{
    private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly ConcurrentDictionary<Type, ObjectSchema> Cache = new();

    private ObjectSchema(Type type)
    {
        for (var t = type; t != null && t.Assembly != typeof(ObjectSchema).Assembly; t = t.BaseType)
        {
            foreach (var property in t.GetProperties(Declared))
            {
                // Only auto-properties hold data; computed ones have no backing field.
                var field = t.GetField($"<{property.Name}>k__BackingField", Declared);
                if (field == null || property.IsDefined(typeof(IgnoredAttribute)))
                {
                    continue;
                }
                if (property.GetCustomAttribute<BacklinkAttribute>() is { } backlink)
                {
                    Filled.Add((field, Factory(nameof(NewBacklink), property.PropertyType.GetGenericArguments()[0], backlink.Property)));
                    continue;
                }
                var isList = property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(IList<>);
                if (isList)
                {
                    Filled.Add((field, Factory(nameof(NewList), property.PropertyType.GetGenericArguments()[0])));
                }
                Members.Add(new Member(property.Name, property.GetCustomAttribute<MapToAttribute>()?.Mapping ?? property.Name, field, isList));
                if (property.IsDefined(typeof(PrimaryKeyAttribute)))
                {
                    PrimaryKey = field;
                }
            }
        }
    }

    public List<Member> Members { get; } = [];

    /// <summary>The list and backlink fields the base constructor fills, with what fills them.</summary>
    public List<(FieldInfo Field, Func<RealmObjectBase, object> Create)> Filled { get; } = [];

    public FieldInfo? PrimaryKey { get; private set; }

    public static ObjectSchema Of(Type type)
    {
        return Cache.GetOrAdd(type, t => new ObjectSchema(t));
    }

    private static Func<RealmObjectBase, object> Factory(string method, Type type, params object[] arguments)
    {
        return (Func<RealmObjectBase, object>)typeof(ObjectSchema).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(type).Invoke(null, arguments)!;
    }

    private static Func<RealmObjectBase, object> NewList<T>()
    {
        return owner => new RealmList<T>(owner);
    }

    /// <summary>The stored objects of type T whose property holds the target, computed at each use.</summary>
    private static Func<RealmObjectBase, object> NewBacklink<T>(string property)
    {
        var source = typeof(T).GetProperty(property)!;
        return target => new LiveQuery<T>(() => target.Realm?.Rows.OfType<T>().Where(item => source.GetValue(item) is IRealmList list
            ? list.Items.Contains(target)
            : source.GetValue(item) == target) ?? []);
    }
}

/// <summary>
/// Writes a model as its stored members (backing fields, under the property or [MapTo] name), so
/// private setters, get-only lists and the stand-in's own members need no attributes on the models.
/// </summary>
internal sealed class StoreContractResolver : DefaultContractResolver
{
    protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
    {
        if (!typeof(RealmObjectBase).IsAssignableFrom(type))
        {
            return base.CreateProperties(type, memberSerialization);
        }
        return [.. ObjectSchema.Of(type).Members.Select(member =>
        {
            var property = CreateProperty(member.Field, MemberSerialization.Fields);
            property.PropertyName = member.JsonName;
            property.Readable = true;
            // Lists are get-only: reading fills the list the constructor made.
            property.Writable = !member.IsList;
            // Members hold the declared types, so only the stored objects at the top carry a type name.
            property.TypeNameHandling = TypeNameHandling.None;
            return property;
        })];
    }
}
