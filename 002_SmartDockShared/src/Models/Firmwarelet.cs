namespace SmartDockShared.Models;

using PropertyChanged;
using Realms;
using Serilog;
using SmartDockShared.Http.Response;

[Realms.Preserve(AllMembers = true)]
public class Firmwarelet : EmbeddedObject
{
    /// <summary>
    /// MongoDB ObjectId.
    /// </summary>
    [DoNotNotify] public string Id { get; private set; }
    /// <summary>
    /// The name of firmwarelet.
    /// </summary>
    [DoNotNotify] public string Name { get; private set; }
    /// <summary>
    /// The version of firmwarelet.
    /// </summary>
    [DoNotNotify] public string Version { get; private set; }
    /// <summary>
    /// Url to download fireware file.
    /// </summary>
    [DoNotNotify] public string Url { get; private set; }
    /// <summary>
    /// Version code to compare.
    /// </summary>
    public int VersionCode
    {
        get
        {
            try
            {
                // Each part is padded to two digits and joined, so "v1.2.3" becomes "010203",
                // which is 10203.
                var numbers = Version.Replace("v", "").Split(".");
                string concatenatedNumbers = string.Empty;
                foreach (var number in numbers) concatenatedNumbers += int.Parse(number).ToString("D2");
                return int.Parse(concatenatedNumbers);
            }
            catch (Exception ex)
            {
                // A null version, a non-numeric part, or a result too large for int all return 0.
                Log.Error("Failed to parse version code: " + ex.Message);
                return 0;
            }
        }
    }
    [Realms.Preserve]
    public Firmwarelet() { }
    /// <summary>
    /// Used to build embedded copies from fetched data.
    /// </summary>
    internal Firmwarelet(FirmwareLetData data)
    {
        Id = data.id;
        Name = data.name;
        Version = data.version;
        Url = data.url;
    }
}
