using System.Net.Http.Json;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartDockShared;
using Color = Microsoft.Maui.Graphics.Color;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// The toolkit generates a public property from each field below by upper-casing its first
        /// letter, so selectFirmwareStatus becomes SelectFirmwareStatus. Bindings use that
        /// generated name, so renaming a field breaks them. Assign through the property: it raises
        /// PropertyChanged only when the value differs, and writing the field directly sends no
        /// update.
        /// </summary>
        [ObservableProperty]
        private string selectFirmwareStatus;

        [ObservableProperty]
        private string img_Logo_Device_IMG;

        [ObservableProperty]
        private Thickness imgLogo_Margin;

        [ObservableProperty]
        private int imgLogo_Height;

        [ObservableProperty]
        private int imgLogo_Width;

        [ObservableProperty]
        private string img_Btn_Device_IMG;

        /// <summary>
        /// This is nullable, unlike the colour fields further down, so a bound view can receive
        /// null here.
        /// </summary>
        [ObservableProperty]
        private Color? btn_Color;

        /// <summary>
        /// The generated name keeps the "Visble" spelling as Img_drop_down_Visble.
        /// </summary>
        [ObservableProperty]
        private bool img_drop_down_Visble;

        [ObservableProperty]
        private bool img_drop_left_Visble;

        [ObservableProperty]
        private bool filterCol1Visble;

        [ObservableProperty]
        private int? pageValueOfDevices;

        [ObservableProperty]
        private string? pageLabelOfDevices;

        [ObservableProperty]
        private string? btnBindDevice;

        [ObservableProperty]
        private string? autoRebindCountString;



        [ObservableProperty]
        private string img_InterfaceStatus;

        [ObservableProperty]
        private Color serverIPTextColor;

        [ObservableProperty]
        private Color pageSwitLabColor;

        [ObservableProperty]
        private Color pageSwitEntColor;

        /// <summary>
        /// Only the first letter is raised, so this binds as DEF_IsVisible.
        /// </summary>
        [ObservableProperty]
        private bool dEF_IsVisible;

        [ObservableProperty]
        private bool aUD_IsVisible;

        [ObservableProperty]
        private bool cOM_IsVisible;

        [ObservableProperty]
        private bool hID_IsVisible;

        [ObservableProperty]
        private bool pID_IsVisible;

        [ObservableProperty]
        private bool iMG_IsVisible;

        [ObservableProperty]
        private bool pRN_IsVisible;

        [ObservableProperty]
        private bool mSC_IsVisible;

        [ObservableProperty]
        private bool hUB_IsVisible;

        [ObservableProperty]
        private bool cDC_IsVisible;

        [ObservableProperty]
        private bool cH_SC_IsVisible;

        [ObservableProperty]
        private bool cS_IsVisible;

        [ObservableProperty]
        private bool vID_IsVisible;

        [ObservableProperty]
        private bool pHC_IsVisible;

        [ObservableProperty]
        private bool a_V_IsVisible;
    }
}
