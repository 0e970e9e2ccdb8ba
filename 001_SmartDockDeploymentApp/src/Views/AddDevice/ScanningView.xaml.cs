using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Views.AddDevice;

public partial class ScanningView : ContentView
{
    public ScanningView()
    {
        InitializeComponent();
        // Replaces the colour set in XAML with the app-wide colour, parsed from a hex string.
        MyProgressBar.ProgressColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }

    /// <summary>
    /// Resets the status text once the view is on screen.
    /// </summary>
    private void OnPage_Loaded(object sender, EventArgs e)
    {
        try
        {
            (this.BindingContext as ViewModels.ScanningViewViewModel).InitialForUI();
        }
        catch (Exception ex)
        {

        }
    }
}
