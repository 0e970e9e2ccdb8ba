namespace DockNaviApp.Utils
{
    /// <summary>
    /// Contract for pages whose setup runs through an explicit Load call.
    /// </summary>
    public interface IPageLoad
    {
        void Load();
    }
}
