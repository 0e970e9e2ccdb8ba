using SmartDockDeploymentApp.Utils;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartDockShared;
using Realms;
using SmartDockShared.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System.Security.Cryptography;
using CommunityToolkit.Maui.Alerts;
using System.Collections.Generic;
using static Microsoft.Maui.ApplicationModel.Permissions;
using System.Timers;

namespace SmartDockDeploymentApp.ViewModels;

public partial class ScanningViewViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    /// <summary>
    /// The toolkit generates UpLoad_String and Progrees from these fields, and the XAML binds to
    /// those names.
    /// </summary>
    [ObservableProperty]
    public string  upLoad_String;
    [ObservableProperty]
    public float? progrees;

    int _dotCount = 0;

    public ScanningViewViewModel()
    {
        UpLoad_String = App.LocManager["IPRangePage_Scanning"] + "...\r\n" + SmartDockShared.SmartDockSDK.Server_Interface;
        Progrees = 0;

        // Progress is shared state; resetting it stops a previous scan's value from showing on the
        // first tick.
        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres = 0;

        // Only one shared timer exists. The old one is stopped before replacement so it no longer
        // updates an earlier view model.
        if (RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer != null && RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer.Enabled)
        {
            RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer.Enabled = false;
        }

        // Ticks every second and repeats until disabled.
        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer = new System.Timers.Timer(1000);
        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer.AutoReset = true;
        RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Timer.Enabled = true;
    }

    /// <summary>
    /// Called from the view's Loaded event. It overwrites the constructor's localized text until
    /// the first tick.
    /// </summary>
    public void InitialForUI()
    {
        UpLoad_String = "Scanning...";
        Progrees = 0;
    }

    /// <summary>
    /// Runs on a timer thread. Scanning_Progres is a percentage: 45 becomes 0.45 for the
    /// ProgressBar's 0 to 1 range.
    /// </summary>
    private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            UpLoad_String = RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Wording + " " + SmartDockShared.SmartDockSDK.Server_Interface;
            Progrees = RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres / 100f;
        }
        catch { }
    }

    private void _timer2_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {

            _dotCount = (_dotCount + 1) % 3;

            // 建立新的文字
            UpLoad_String = App.LocManager["IPRangePage_Scanning"] + "... (" + ((int)(100* RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres / 100f)).ToString() + "%)\r\n" + SmartDockShared.SmartDockSDK.Server_Interface;
            Progrees = RestfulAPI_SimDatabase.SimulationDatabase.Scanning_Progres / 100f;

        }
        catch { }
    }


    public override async void Dispose()
    {

    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {

    }
}
