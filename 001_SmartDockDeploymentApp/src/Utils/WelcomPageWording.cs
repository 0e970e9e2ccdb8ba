using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Welcome-page texts and layout values. The vertical options and colors are kept as strings,
    /// and the vertical options must be a name ParseLayoutOptions accepts.
    /// </summary>
    public class WelcomPageWording
    {
        public string  HeaderTitle { get; set; }
        public string  Wording_1 { get; set; }
        public string  Wording_2 { get; set; }
        public string  Wording_3 { get; set; }
        public int WelcomGridColumnDefinitions_1 { get; set; }
        public string Img_Logo_White_VerticalOptions { get; set; }
        public Thickness Img_Logo_Margin { get; set; }
        public int ImgLogo_Width { get; set; }
        public int ImgLogo_Height { get; set; }
        public string APP_Color { get; set; }
        public string BtnClick_Color { get; set; }
        public bool PageSelectLineVisable { get; set; }

    }
}
