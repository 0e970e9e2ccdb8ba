using System.Net.Http.Headers;
using SmartDockShared.Http;
using SmartDockShared.Http.Response;
using Realms;
using System.Net.Http.Json;

namespace SmartDockShared.Models;

/// <summary>
/// Stored in Realm and keyed by Email. Most setters are not public, so changes go through the write
/// transactions below.
/// </summary>
[Preserve(AllMembers = true)]
public class Account : RealmObject
{
    [PrimaryKey]
    [MapTo("Email")]
    public string Email { get; internal set; }

    [MapTo("Id")]
    public string Id { get; private set; }
    [MapTo("Name")]
    public string Name { get; private set; }

    [MapTo("IsLogged")]
    public bool IsLogged { get; internal set; }
    [MapTo("AccessToken")]
    public string AccessToken { get; private set; }
    [MapTo("RefreshToken")]
    internal string RefreshToken { get; private set; }

    [MapTo("MqttCertId")]
    internal string MqttCertId { get; private set; }
    [MapTo("MqttUri")]
    internal string MqttUri { get; private set; }
    [MapTo("MqttRootCA")]
    public string MqttRootCA { get; set; }
    [MapTo("MqttCertPem")]
    public string MqttCertPem { get; set; }
    [MapTo("MqttPubKey")]
    internal string MqttPubKey { get; private set; }    // server
    [MapTo("MqttPriKey")]
    public string MqttPriKey { get; set; }              // client
    [MapTo("MqttTopicRoot")]
    internal string MqttTopicRoot { get; private set; }

    [MapTo("Sites")]
    public IList<Site> Sites { get; }

    [Ignored]
    public Site SelectedSite => Sites.FirstOrDefault(item => item.Id == SelectedSiteId);

    [MapTo("SelectedSiteId")]
    public string SelectedSiteId { get; private set; }

    public async Task FetchUserDataAsync()
    {
        var data = await CloudRest.GetUser(Id);
        await UpdateDataAsync(data);
    }

    public async Task FetchSitesAsync()
    {
    }

    internal async Task UpdateDataAsync(LoginData data)
    {
        if (!IsValid) return;

        await Realm.WriteAsync(() =>
        {
            // IsValid is checked again inside the transaction because the object can be deleted
            // between the first check and the write running.
            if (!IsValid) return;
            Id = data.id;
            AccessToken = data.accessToken;
            RefreshToken = data.refreshToken;
            IsLogged = true;
        });
    }

    private async Task UpdateDataAsync(UserData data)
    {
        if (!IsValid) return;

        // Empty name parts are skipped so no extra spaces appear. For example, first "Ann", empty
        // middle and last "Lee" give "Ann Lee".
        var newName = new Func<string>(() =>
        {
            var name = new List<string>();
            if (!string.IsNullOrEmpty(data.firstName))
                name.Add(data.firstName);
            if (!string.IsNullOrEmpty(data.middleName))
                name.Add(data.middleName);
            if (!string.IsNullOrEmpty(data.lastName))
                name.Add(data.lastName);
            return string.Join(" ", name);
        })();

        // Skips the write transaction, and the change notifications it would raise, when nothing
        // differs.
        if (MqttCertId == data.mqttCertID && Name == newName)
            return;

        await Realm.WriteAsync(() =>
        {
            if (!IsValid) return;
            MqttCertId = data.mqttCertID;
            Name = newName;
        });
    }
}
