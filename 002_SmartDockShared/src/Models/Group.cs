namespace SmartDockShared.Models;

using PropertyChanged;
using Realms;
using System.Linq;

/// <summary>
/// https://www.mongodb.com/docs/realm/sdk/dotnet/model-data/relationships/one-to-many/
/// </summary>
[Realms.Preserve(AllMembers = true)]
public class Group : RealmObject, IComparable
{
    /// <summary>
    /// MongoDB ObjectId.
    /// </summary>
    [Realms.PrimaryKey]
    [DoNotNotify]
    public string Id { get; set; }
    /// <summary>
    /// Shown name of group.
    /// </summary>
    [DoNotNotify] public string Name { get; set; }
    /// <summary>
    /// List of devices.
    /// </summary>
    [Realms.Backlink(nameof(Dock.Group))]
    public IQueryable<Dock> Docks { get; }
    /// <summary>
    /// Get the parent of group.
    /// </summary>
    [Realms.Backlink(nameof(Site.Groups))]
    public IQueryable<Site> Parent { get; }

    [Realms.Preserve]
    public Group()
    {
        // A random GUID is the primary key, so a group created locally has a unique key before any
        // server id exists. Name starts empty rather than null.
        Id = Guid.NewGuid().ToString();
        Name = "";
    }
    public int CompareTo(object obj)
    {
        return 0;
    }
}
