using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SmartDockDeploymentApp.Utils;
using System;
using System.Text.RegularExpressions;

namespace SmartDockDeploymentApp.Pages.Gen2;

public partial class PinEntryPage : Popup
{
    public string Result { get; private set; }

    public PinEntryPage(string title, string message, string acceptString, string cancelString)
	{
		InitializeComponent();
        UI_Initial();

        TitleLabel.Text = title;
        MessageLabel.Text = message;

        btn_OK.Text = acceptString;
        btn_Exit.Text = cancelString;


        // Focus is queued rather than called directly, so it runs after the constructor returns.
        Dispatcher.Dispatch(() => { PinEntry.Focus(); });
    }
    private void UI_Initial()
    {
        PinEntry.Text = "";
        this.Color = Microsoft.Maui.Graphics.Colors.Transparent;
        btn_OK.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        btn_Exit.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);

        TitleLabel.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        MessageLabel.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        PinEntry.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }
    private void OnOkClicked(object sender, EventArgs e)
    {
        this.Result = PinEntry.Text;
        Close(Result);
    }

    private void OnExitClicked(object sender, EventArgs e)
    {
        // A null result means the user exited without a PIN.
        this.Result = null;
        this.Close(Result);
    }

    private void PinEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not Entry entry) return;

        string filtered = Regex.Replace(entry.Text ?? "", @"[^a-zA-Z0-9]", "");

        // Setting Text raises TextChanged again. This check stops the loop, because the second
        // pass finds nothing to remove.
        if (entry.Text != filtered)
        {
            // Moves the cursor back by the number of characters removed. For example, "ab-c" with
            // the cursor at 4 becomes "abc" with the cursor at 3. Math.Max keeps it from going
            // below 0.
            int cursor = entry.CursorPosition - (entry.Text.Length - filtered.Length);
            entry.Text = filtered;

            entry.CursorPosition = Math.Max(0, cursor);
        }
    }

    private void PinEntry_Completed(object sender, EventArgs e)
    {
        // Pressing Enter takes the same path as OK.
        OnOkClicked(btn_OK, EventArgs.Empty);
    }

    void TogglePinVisibility(object sender, EventArgs e)
    {
        PinEntry.IsPassword = !PinEntry.IsPassword;

        if (PinEntry.IsPassword)
            btn_IsPassword.Source = "img_showpassword.png";
        else
            btn_IsPassword.Source = "img_showrealword.png";
    }
    /// <summary>
    /// Passing false shows the PIN in plain text and hides the toggle button.
    /// </summary>
    public void PinVisibilitySetting(bool visbal)
    {
        PinEntry.IsPassword = visbal;
        btn_IsPassword.IsVisible = visbal;
    }
    public void PinPlaceholderSetting(string placeholder)
    {
        PinEntry.Placeholder = placeholder;
    }

}
