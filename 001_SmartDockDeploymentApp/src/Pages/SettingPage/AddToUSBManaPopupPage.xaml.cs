using CommunityToolkit.Maui.Views;

namespace SmartDockDeploymentApp.Pages.SettingPage;

public partial class AddToUSBManaPopupPage : Popup
{
    int Iconsize = 30;
    public AddToUSBManaPopupPage(string maiTitle)
    {
        InitializeComponent();
        UIControlsInitial(maiTitle);
    }
    private void UIControlsInitial(string mainTitle)
    {
        this.Color = Colors.White;
        label_MainTitle.Text = mainTitle;
        // Chained assignment gives every listed control the app colour, replacing the Gray set in
        // XAML.
        label_AppliedSetting.TextColor = label_AppliedAll.TextColor = label_AppliedDevices.TextColor = label_ProductKeywordsDescription.TextColor = entry_ProductKeywords.TextColor = label_ProductKeywords.TextColor = label_VendorKeywordsDescription.TextColor =
        entry_VendorKeywords.TextColor = label_VendorKeywords.TextColor = label_ProductDescription.TextColor = label_ProductIDDetail.TextColor = entry_Product.TextColor = label_ProductID.TextColor = label_VendorIDDescription.TextColor = label_VendorIDDetail.TextColor = entry_VendorID.TextColor = label_VendorID.TextColor
        = label_USBClassDescription.TextColor = entry_USBClass.TextColor = label_USBClass.TextColor = label_MainTitle.TextColor = Color.FromArgb(SmartDockDeploymentApp.Utils.UserInterfaceFunction.WelcomPageWording1.APP_Color);
    }
    private void USBClass_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    private void USBClass_Completed(object sender, EventArgs e)
    {

    }

    private void Entry_Completed(object sender, EventArgs e)
    {
        // Trimmed, so whitespace-only input is treated as empty and leaves the entry text
        // untouched.
        string chipText = (sender as Entry)?.Text?.Trim();

        if (string.IsNullOrEmpty(chipText))
        {
            return;
        }
        var chipFrame = new Frame
        {
            Padding = new Thickness(10, 5),
            BackgroundColor = Colors.LightGray,
            HasShadow = false,
            HorizontalOptions = LayoutOptions.Start
        };

        var label = new Label
        {
            Text = chipText,
            VerticalOptions = LayoutOptions.Center
        };

        var deleteButton = new ImageButton
        {
            Source = "img_close3.png",
            MinimumHeightRequest = Iconsize,
            MinimumWidthRequest = Iconsize,
            WidthRequest = Iconsize,
            HeightRequest = Iconsize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = 0,
            Aspect = Aspect.AspectFit,
        };

        // The lambda captures this chipFrame, so each delete button removes only its own chip.
        deleteButton.Clicked += (s, args) =>
        {
            chipContainer.Children.Remove(chipFrame);
        };

        var innerLayout = new HorizontalStackLayout
        {
            Spacing = 5,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start
        };

        innerLayout.Children.Add(label);
        innerLayout.Children.Add(deleteButton);

        chipFrame.Content = innerLayout;
        // There is no duplicate check, so entering the same class twice adds two chips.
        chipContainer.Children.Add(chipFrame);
        (sender as Entry).Text = "";
    }

    /// <summary>
    /// Only the chip declared in XAML uses this handler; chips added at runtime remove themselves
    /// through their own lambda.
    /// </summary>
    private void OnDefaultChipDeleteClicked(object sender, EventArgs e)
    {
        var button = sender as ImageButton;
        if (button != null)
        {
            var horizontalLayout = button.Parent as Layout;
            if (horizontalLayout != null)
            {
                // The XAML default chip nests ImageButton in a Grid inside a Border, so the Border
                // two levels up is the direct child of chipContainer that must be removed.
                var frame = horizontalLayout.Parent as View;
                if (frame != null)
                {
                    chipContainer.Children.Remove(frame);
                }
            }
        }
    }





}
