using System;
using System.Collections.Generic;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Utils;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

public partial class SilentModeSelect : Popup
{
    /// <summary>
    /// Set while a handler changes the boxes itself, so the CheckedChanged events those changes
    /// raise return at once instead of undoing them.
    /// </summary>
    private bool checkBoxClicked;
    private List<bool> _result = new List<bool>();

    public SilentModeSelect()
    {
        InitializeComponent();
        // A transparent popup background lets the Frame's rounded corners show.
        Color = Colors.Transparent;
        // Disconnected-only is the default. This raises SilentModeOnCheckedChanged, which leaves
        // the pair as set.
        Ckb_SilentModeOn.IsChecked = true;
        Ckb_SilentModeOff.IsChecked = false;
        TapGestureRecognizer lab_SilentModeOnTappedEvent = new TapGestureRecognizer();
        lab_SilentModeOnTappedEvent.Tapped += Lab_SilentOn_Click;
        Lab_Silent_On.GestureRecognizers.Add(lab_SilentModeOnTappedEvent);
        TapGestureRecognizer lab_SilentModeOffTappedEvent = new TapGestureRecognizer();
        lab_SilentModeOffTappedEvent.Tapped += Lab_SilentOff_Click;
        Lab_Silent_Off.GestureRecognizers.Add(lab_SilentModeOffTappedEvent);

        // Replaces the XAML colours with the app colour.
        btn_SilentOK.BackgroundColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_SilentCancel.BorderColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_SilentCancel.TextColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);

        Language_Initial();
    }

    private void Language_Initial()
    {
        lab_SilentOneClickUpgrade.Text = App.LocManager["FirmwarePage_OneClickUpgrade"];
        lab_SilentModeInfo.Text = App.LocManager["SilentModePage_SilentModeInfo"];
        Lab_Silent_On.Text = App.LocManager["SilentModePage_SilentModeOn"];
        Lab_Silent_Off.Text = App.LocManager["SilentModePage_SilentModeOff"];
        btn_SilentOK.Text = App.LocManager["WelcomPage_OK"];
        btn_SilentCancel.Text = App.LocManager["StartPage_Cancel"];
    }

    /// <summary>
    /// Returns [OK pressed, only-when-disconnected chosen]; Cancel still reports the mode. Tapping
    /// outside closes without either handler, so no such list is passed.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e)
    {
        _result = new List<bool>();
        _result.Add(false); // Is OK excuted
        _result.Add(Ckb_SilentModeOn.IsChecked);
        await CloseAsync(_result);
    }

    private async void OnConfirmClicked(object sender, EventArgs e)
    {
        _result = new List<bool>();
        _result.Add(true); // Is OK excuted
        _result.Add(Ckb_SilentModeOn.IsChecked);
        await CloseAsync(_result);
    }

    /// <summary>
    /// Makes the two boxes act like radio buttons: unchecking the ticked box turns it back on, so
    /// exactly one is always checked.
    /// </summary>
    private void SilentModeOffCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (checkBoxClicked)
        {
            return;
        }

        checkBoxClicked = true;
        if (Ckb_SilentModeOn.IsChecked)
        {
            Ckb_SilentModeOn.IsChecked = false;
        }
        if (!Ckb_SilentModeOff.IsChecked)
        {
            Ckb_SilentModeOff.IsChecked = true;
        }
        checkBoxClicked = false;
    }

    private void SilentModeOnCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (checkBoxClicked)
        {
            return;
        }

        checkBoxClicked = true;
        if (!Ckb_SilentModeOn.IsChecked)
        {
            Ckb_SilentModeOn.IsChecked = true;
        }
        if (Ckb_SilentModeOff.IsChecked)
        {
            Ckb_SilentModeOff.IsChecked = false;
        }
        checkBoxClicked = false;
    }

    /// <summary>
    /// Tapping a label acts the same as tapping its check box.
    /// </summary>
    private void Lab_SilentOn_Click(object? sender, System.EventArgs e)
    {
        if (checkBoxClicked)
        {
            return;
        }

        checkBoxClicked = true;
        if (!Ckb_SilentModeOn.IsChecked)
        {
            Ckb_SilentModeOn.IsChecked = true;
        }
        if (Ckb_SilentModeOff.IsChecked)
        {
            Ckb_SilentModeOff.IsChecked = false;
        }
        checkBoxClicked = false;
    }

    private void Lab_SilentOff_Click(object? sender, System.EventArgs e)
    {
        if (checkBoxClicked)
        {
            return;
        }

        checkBoxClicked = true;
        if (Ckb_SilentModeOn.IsChecked)
        {
            Ckb_SilentModeOn.IsChecked = false;
        }
        if (!Ckb_SilentModeOff.IsChecked)
        {
            Ckb_SilentModeOff.IsChecked = true;
        }
        checkBoxClicked = false;
    }
}
