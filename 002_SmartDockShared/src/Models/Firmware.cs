namespace SmartDockShared.Models;

using PropertyChanged;
using Realms;
using Serilog;
using SmartDockShared.Http.Response;
using System.Linq;

/// <summary>
/// https://www.mongodb.com/docs/realm/sdk/dotnet/model-data/relationships/one-to-many/
/// </summary>
[Realms.Preserve(AllMembers = true)]
public class Firmware : RealmObject
{
    /// <summary>
    /// The model name of firmware.
    /// </summary>
    [DoNotNotify]
    string ModelName { get; set; }
    /// <summary>
    /// The model of device.
    /// </summary>
    public DeviceModel Model
    {
        // ModelName is the only stored form, so Model is converted from and to that string on
        // every read and write.
        get => Enum.Parse<DeviceModel>(DeviceModelHelper.Get_DeviceModel_From_String(ModelName).ToString());
        private set { ModelName = DeviceModelHelper.Get_DeviceModelRealName(value); }
    }
    /// <summary>
    /// Version name of firmware.
    /// </summary>
    [DoNotNotify] public string Version { get; private set; }
    /// <summary>
    /// Description of firmware.
    /// </summary>
    [DoNotNotify] public string Description { get; private set; }
    /// <summary>
    /// List of firmwarelets.
    /// </summary>
    public IList<Firmwarelet> Firmwarelets { get; }
    /// <summary>
    /// MongoDB ObjectId
    /// </summary>
    [Realms.PrimaryKey]
    [DoNotNotify]
    public string Id { get; internal set; }
    /// <summary>
    /// Get the parent of firmware.
    /// </summary>
    [Realms.Backlink(nameof(Site.Firmwares))]
    public IQueryable<Site> Parent { get; }
    /// <summary>
    /// Deletes firmware from realm.
    /// </summary>
    internal async Task DeleteAsync()
    {
        // Checked again inside the write because the object can be removed before the queued
        // transaction runs.
        if (!IsValid) return;
        await Realm.WriteAsync(() =>
        {
            if (!IsValid) return;
            Realm.Remove(this);
        });
    }
    /// <summary>
    /// Updates data of fireware.
    /// </summary>
    internal async Task UpdateDataAsync(FirmwareData data)
    {
        if (!IsValid) return;
        // Only ids are compared. For current {a,b} and incoming {b,c}, deleteIds is {a} and addIds
        // is {c}; when both are empty and the scalar fields match, no write happens.
        var currentFirmletIds = Firmwarelets.ToList().Select(item => item.Id);
        var dataFirmletIds = data.firmlets.Select(item => item.id);
        var deleteIds = currentFirmletIds.Except(dataFirmletIds);
        var addIds = dataFirmletIds.Except(currentFirmletIds);
        if (ModelName == data.name && Version == data.version && Description == data.desc && !deleteIds.Any() && !addIds.Any()) return;
        await Realm.WriteAsync(() =>
        {
            if (!IsValid) return;
            ModelName = data.name;
            Version = data.version;
            Description = data.desc;
            // The list is rebuilt from the incoming data rather than patched, so its order and
            // contents always match the fetched firmlets.
            Firmwarelets.Clear();
            foreach (var item in data.firmlets)
            {
                var dockType = new Firmwarelet(item);
                Firmwarelets.Add(dockType);
            }
        });
    }
    /// <summary>
    /// Realm needs a parameterless constructor; Preserve keeps it from being trimmed.
    /// </summary>
    [Realms.Preserve]
    public Firmware() { }
}
