using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// IsVisible, ImageSourceMode, DockImageName and URL are carried into OSD_MQTT_Image. The app
    /// image's name and the location stay on this object.
    /// </summary>
    public class OSD_Image : ObservableObject
    {
        private bool isVisible;
        private OSDImageSourceMode imageSourceMode;
        private string appImageName = "";
        private string dockImageName = "";
        private string url = "";
        private int locationX;
        private int locationY;

        public bool IsVisible { get => isVisible; set => SetProperty(ref isVisible, value); }
        public OSDImageSourceMode ImageSourceMode { get => imageSourceMode; set => SetProperty(ref imageSourceMode, value); }
        public string AppImageName { get => appImageName; set => SetProperty(ref appImageName, value); }
        public string DockImageName { get => dockImageName; set => SetProperty(ref dockImageName, value); }
        public string URL { get => url; set => SetProperty(ref url, value); }
        public int LocationX { get => locationX; set => SetProperty(ref locationX, value); }
        public int LocationY { get => locationY; set => SetProperty(ref locationY, value); }
    }
}
