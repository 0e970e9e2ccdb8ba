using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using SmartDockShared.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using static Microsoft.Maui.ApplicationModel.Permissions;
using SmartDockDeploymentApp.Pages.Device;

namespace SmartDockDeploymentApp.Pages.Device
{
    public partial class RebindNoticePopPage : Popup
    {
    }
}
