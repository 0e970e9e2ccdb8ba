using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using SmartDockDeploymentApp.Models;
using System;
using static System.Net.WebRequestMethods;
using static SmartDockDeploymentApp.ViewModels.Firmwareupgrade.FWUpgradeViewModel;
namespace SmartDockDeploymentApp.ViewModels.Device;
public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property with the first letter
    /// capitalised (bB_IsVisible becomes BB_IsVisible) that raises PropertyChanged on set. Bindings
    /// use that generated name, so renaming a field also renames its property and breaks every
    /// binding that names it. These panel flags start false, so each panel stays hidden until it is
    /// set.
    /// </summary>
    [ObservableProperty]
    bool bB_IsVisible;

    [ObservableProperty]
    bool tCB_IsVisible;

    [ObservableProperty]
    bool bD_IsVisible;

    [ObservableProperty]
    bool mCTCP_IsVisible;

    [ObservableProperty]
    bool i3C_IsVisible;

    [ObservableProperty]
    bool xBX_IsVisible;

    [ObservableProperty]
    bool dIAG_IsVisible;

    [ObservableProperty]
    bool wLS_IsVisible;

    [ObservableProperty]
    bool mISC_IsVisible;

    [ObservableProperty]
    bool aSI_IsVisible;

    [ObservableProperty]
    bool vEND_IsVisible;

    [ObservableProperty]
    bool dashboard_IsVisible;

    [ObservableProperty]
    bool oSD_IsVisible;

    [ObservableProperty]
    bool netStatusVisible;

    [ObservableProperty]
    string netStatusText;

    /// <summary>
    /// Colour fields start null until assigned, so anything bound to them gets no colour before
    /// then.
    /// </summary>
    [ObservableProperty]
    Microsoft.Maui.Graphics.Color netStatusColor;

    [ObservableProperty]
    bool topProgressVisible;

    [ObservableProperty]
    double topProgressValue;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color topProgressColor;

    [ObservableProperty]
    string topProgressText;

    [ObservableProperty]
    bool isConnectWaiting;

    [ObservableProperty]
    bool isRebinding;

    [ObservableProperty]
    string dashboardRefreshString;

    [ObservableProperty]
    bool currentStatusVisible;

    [ObservableProperty]
    bool statisticsVisible;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_CurrentStatusColor;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_StatisticsColor;

    /// <summary>
    /// Both dates default to DateTime.MinValue until they are assigned.
    /// </summary>
    [ObservableProperty]
    DateTime startDate;

    [ObservableProperty]
    DateTime endDate;

    [ObservableProperty]
    string startDateEntry;

    [ObservableProperty]
    string endDateEntry;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_ClickBColor;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_ClickFColor;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_SaveCSVBColor;

    [ObservableProperty]
    Microsoft.Maui.Graphics.Color btn_SaveCSVFColor;

    [ObservableProperty]
    bool isBatchBtn1Visible;
}
