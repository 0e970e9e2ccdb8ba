using SmartDockDeploymentApp.Utils;

namespace SmartDockShared.Utils;

public static class LanguageManagerShared
{
    public static LocalizationManager LocManager = new LocalizationManager();
    public static string Site_Offline = "";
    public static string Discovered = "";
    public static string _devices = "";
    public static string Scanning = "";

    /// <summary>
    /// The strings are copied once from the loaded culture. They change only when Initialize runs
    /// again with another language.
    /// </summary>
    public static void Initialize(string language)
    {
        LocManager.LoadCulture(language);
     
        Site_Offline = LocManager["Site_Offline"];
        Discovered = LocManager["Discovered"];
        _devices = LocManager["devices"];
        Scanning = LocManager["Scanning"];


    }
}
