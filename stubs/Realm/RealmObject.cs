// Stand-in for Realm: the model base classes and attributes, written from the callers in this repository; not the library's code.
using System.ComponentModel;
using Newtonsoft.Json;

namespace Realms
{
    /// <summary>
    /// Base of the stored models. The models declare their lists and backlinks get-only and never
    /// assign them (the database filled them), so the constructor fills them.
    /// </summary>
    public abstract class RealmObjectBase : INotifyPropertyChanged
    {
        protected RealmObjectBase()
        {
            foreach (var (field, create) in ObjectSchema.Of(GetType()).Filled)
            {
                field.SetValue(this, create(this));
            }
        }

        /// <summary>Raised on the store's thread after a write changed the property.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The store holding this object; null until a write stores it.</summary>
        [JsonIgnore]
        public Realm Realm { get; internal set; } = null!;

        /// <summary>False once removed from the store, or for an embedded object once its owner drops it.</summary>
        [JsonIgnore]
        public bool IsValid => !Removed;

        internal bool Removed { get; set; }

        internal void RaisePropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>A stored object of its own, found by All, Find and backlinks.</summary>
    public abstract class RealmObject : RealmObjectBase
    {
    }

    /// <summary>An object stored inside the one that references it; it goes when that one drops it.</summary>
    public abstract class EmbeddedObject : RealmObjectBase
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>The name the property is stored under.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MapToAttribute(string mapping) : Attribute
    {
        public string Mapping { get; } = mapping;
    }

    /// <summary>The property is not stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>The property lists the stored objects whose named property (a reference or a list) holds this object.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BacklinkAttribute(string property) : Attribute
    {
        public string Property { get; } = property;
    }

    /// <summary>A hint to keep members from trimming; nothing is trimmed here, so it has no effect.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}

namespace Realms.Schema
{
    public static class RealmSchema
    {
        /// <summary>Registers the model types: their schemas are built now rather than on first use.</summary>
        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            foreach (var type in types)
            {
                ObjectSchema.Of(type);
            }
        }
    }
}
