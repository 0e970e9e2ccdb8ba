using System;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.ViewModels;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using Microsoft.Maui.Graphics;
using System.Linq;
using Microsoft.Maui.Storage;


namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

public partial class FWUDDetailPage : Popup
{
	private string messageLabelString;
	private string progressString;
	private string totalDevicesString;
	private string DeviceNameString;
	private string ModelString;
	private string UpgradeVersionString;
	private string statusString;
	public FWUDDetailPage(Task_of_FWUG task_Of_FWUG)
	{
		InitializeComponent();
		Color = Colors.Transparent;
		BindingContext = new FWUDDetailViewModel(task_Of_FWUG);
		image1.Clicked += Image1_Clicked;
		// Must run after InitializeComponent, because the labels it sets only exist once the XAML
		// has loaded.
		Language_Initial();
    }
	private void Language_Initial()   //語系初始
	{ 
		lab_MessageLabel.Text = App.LocManager["FWDetailPage_MessageLabel"];   
		lab_FWProgress.Text = App.LocManager["FWDetailPage_Progress"];
		lab_FWTotalDevices.Text = App.LocManager["DevicePage_TotalDevices"]; 
		lab_FWDeviceName.Text = App.LocManager["FWDetailPage_DeviceName"]; 
		lab_FWModel.Text = App.LocManager["DevicePage_Model"];
		lab_FWUpgradeVersion.Text = App.LocManager["FWDetailPage_UpgradeVersion"];
		lab_FWStatus.Text = App.LocManager["DevicePage_Status"];  
		lab_FWProgress2.Text = App.LocManager["FWDetailPage_Progress"];
	}
	private void Image1_Clicked(object sender, EventArgs e)
	{
		Close();
	}
	private void Image1_Focused(object sender, FocusEventArgs e)
	{
		Close();
    }

    private void ClosePopup2(object sender, EventArgs e)
	{
		Close();
	}
    private void PageSwitcherHandle(object sender, Microsoft.Maui.Controls.TextChangedEventArgs e)
    {
        // Any exception is swallowed, so if NewTextValue is null the entry keeps whatever it
        // holds.
        try
        {
            if (sender is Microsoft.Maui.Controls.Entry entry)
            {               
                // 過濾出數字
                var digits = new string(e.NewTextValue.Where(char.IsDigit).ToArray());
                // Assigning Text raises TextChanged again. The second pass finds the text already
                // all digits, so this check ends the loop.
                if (entry.Text != digits)
                {
                    entry.Text = digits;
                }
            }
        }
        catch
        {
        }
    }
    private void PageSwitcherEnter(object sender, EventArgs e)
    {
		// Does nothing unless the binding context is still the view model set in the constructor.
		if (this.BindingContext is FWUDDetailViewModel VM)
		{
			VM.PageSwitcherEntry();
        }        

    }
}
