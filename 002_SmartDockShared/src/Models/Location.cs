namespace SmartDockShared.Models;

using PropertyChanged;
using Realms;
using SmartDockShared.Http;
using SmartDockShared.Http.Response;
using System.Linq;

/// <summary>
/// https://www.mongodb.com/docs/realm/sdk/dotnet/model-data/relationships/one-to-many/
/// </summary>
[Realms.Preserve(AllMembers = true)]
public class Location : RealmObject, IComparable
{
    /// <summary>
    /// MongoDB ObjectId
    /// </summary>
    [Realms.PrimaryKey]
    [DoNotNotify] public string Id { get; internal set; }
    /// <summary>
    /// Shown name of location.
    /// </summary>
    [DoNotNotify] public string Name { get; private set; }
    /// <summary>
    /// Location scale.
    /// </summary>
    [DoNotNotify] public double Scale { get; private set; }
    /// <summary>
    /// Url to Location.
    /// </summary>
    [DoNotNotify] public string Url { get; private set; }
    /// <summary>
    /// List of Docks.
    /// </summary>
    [Realms.Backlink(nameof(Dock.Location))]
    public IQueryable<Dock> Docks { get; }
    /// <summary>
    /// Get the parent of location.
    /// </summary>
    [Realms.Backlink(nameof(Site.Locations))]
    public IQueryable<Site> Parent { get; }
    /// <summary>
    /// Returns the assigned device list.
    /// </summary>
    public IList<Dock> AssignedDevices => Docks.ToList()
        .Where(item => item.Coordinates.All(d => d >= 0)).ToList();
    /// <summary>
    /// Returns the unassigned device list.
    /// </summary>
    public IEnumerable<Dock> UnassignedDevices => Docks.ToList()
        .Where(item => !item.Coordinates.All(d => d >= 0)).ToList();
    /// <summary>
    /// Get full url of assets.
    /// </summary>
    [Realms.Ignored]
    public string FullUrl
    {
        get
        {
            // A null or empty Url yields the literal "undefined" instead of a bare API prefix.
            if (!string.IsNullOrEmpty(Url)) return CloudRest.API_URL + Url;
            return "undefined";
        }
    }
    /// <summary>
    /// Deletes location from realm.
    /// </summary>
    internal async Task DeleteAsync()
    {
        if (!IsValid) return;
        await Realm.WriteAsync(() =>
        {
            // Checked again inside the write because the object can be removed before the queued
            // transaction runs.
            if (!IsValid) return;
            Realm.Remove(this);
        });
    }
    /// <summary>
    /// Updates location.
    /// </summary>
    /// <param name="data">Fetched data.</param>
    internal async Task UpdateDataAsync(LocationData data)
    {
        if (!IsValid) return;
        // The snapshot taken here is reused inside the write to detach removed docks.
        var docks = Docks.ToList();
        var currentDockIds = docks.Select(item => item.Id);
        var dataDockIds = data.docks.Select(item => item.id);
        // For current {a,b} and incoming {b,c}, deleteIds is {a} and addIds is {c}.
        var deleteIds = currentDockIds.Except(dataDockIds);
        var addIds = dataDockIds.Except(currentDockIds);
        // Skip the write when the fields and the dock id set are unchanged.
        if (Name == data.name && Scale == data.scale && Url == data.url && !deleteIds.Any() && !addIds.Any()) return;
        await Realm.WriteAsync(() =>
        {
            if (!IsValid) return;
            Name = data.name;
            Scale = data.scale;
            Url = data.url;
            // Docks are detached, not deleted; clearing Location drops them from the Docks
            // backlink.
            foreach (var item in docks.Where(item => deleteIds.Contains(item.Id)))
            {
                item.Location = null;
            }
            // New docks are looked up among the parent site's docks, so ids the site does not hold
            // are ignored. First() throws if the location has no parent site.
            foreach (var item in Parent.First().Docks.ToList().Where(item => addIds.Contains(item.Id)))
            {
                item.Location = this;
            }
        });
    }
    /// <summary>
    /// Fetches the date from MongoDB
    /// </summary>
    public async Task FetchDataAsync()
    {
        var data = await CloudRest.GetLocation(Id);
        await UpdateDataAsync(data);
    }
    /// <summary>
    /// Sends rename name to MongoDB
    /// </summary>
    public async Task SendRenameAsync(string newName)
    {
        if (!IsValid) throw new InvalidOperationException("The data is invalid.");
        if (string.IsNullOrEmpty(newName)) throw new ArgumentNullException("Name cannot be empty.");
        // An unchanged name sends no request.
        if (Name == newName) return;
        // Names must be unique among the site's locations, ignoring case.
        if (Parent.First().Locations.Any(item => item.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"The name {newName} already exist, please change a new name.");
        }
        // The server's response is applied locally, so the stored record mirrors what the server
        // saved.
        var data = await CloudRest.PatchLocation(Id, new Dictionary<string, object> {
                {"name", newName.Trim()},
            });
        await UpdateDataAsync(data);
    }
    /// <summary>
    /// Sends remove request to remove location from database.
    /// </summary>
    internal async Task SendRemoveAsync()
    {
        if (!IsValid) throw new InvalidOperationException("The data is invalid.");
        // The local record is removed only after the remote delete completes; if the request
        // throws, it stays.
        await CloudRest.DeleteLocation(Id);
        await DeleteAsync();
    }
    public int CompareTo(object? obj)
    {
        // Null and non-Location objects sort before this location.
        if (obj == null) return 1;
        if (!(obj is Location)) return 1;
        var rhs = (Location)obj!;
        return Name.CompareTo(rhs.Name);
    }
    [Realms.Preserve]
    public Location() { }
}
