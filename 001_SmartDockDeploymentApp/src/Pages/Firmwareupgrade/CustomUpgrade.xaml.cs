using CommunityToolkit.Maui.Views;

using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

public partial class CustomUpgrade : Popup
{
    private bool _hasInitialized;

    private string customUpgradeString, modelString, selectFWVerString, silentString;
    private string nameString, OrigVerString, statusString, upgradeString, cancelString;

    public CustomUpgrade()
	{
		InitializeComponent();

        Color = Colors.Transparent;

        // Subscribing before BindingContext is set lets the assignment just below raise the event,
        // and that is what starts the initial load; in the other order Loadede would never run.
        BindingContextChanged += OnPopupBindingContextChanged;

        BindingContext = new CustomUpgradeViewModel();

        CustomUpgradeViewModel vm = (CustomUpgradeViewModel)BindingContext;

        vm.AllDeleteSelect = false;

        vm.ClosePopupAction = (customUpgradeClass) =>
        {
            // Hands the view model's chosen upgrade to the popup as its close result.
            CloseAsync(customUpgradeClass);
        };

        Language_Initial();
    }

    public CustomUpgrade(FW_Manage_UI_Ver2 fW_Manage_UI_Ver2)
    {
        InitializeComponent();

        Color = Colors.Transparent;

        BindingContextChanged += OnPopupBindingContextChanged;

        BindingContext = new CustomUpgradeViewModel(fW_Manage_UI_Ver2);

        CustomUpgradeViewModel vm = (CustomUpgradeViewModel)BindingContext;

        vm.AllDeleteSelect = false;

        vm.ClosePopupAction = (customUpgradeClass) =>
        {
            CloseAsync(customUpgradeClass);
        };

        Language_Initial();
    }

    public CustomUpgrade(FW_Manage_UI_Packet fW_Manage_UI)
    {
        InitializeComponent();

        Color = Colors.Transparent;

        BindingContextChanged += OnPopupBindingContextChanged;

        BindingContext = new CustomUpgradeViewModel(fW_Manage_UI);

        CustomUpgradeViewModel vm = (CustomUpgradeViewModel)BindingContext;

        vm.AllDeleteSelect = false;

        vm.ClosePopupAction = (customUpgradeClass) =>
        {
            CloseAsync(customUpgradeClass);
        };

        Language_Initial();
    }

    private void Language_Initial()
    {
        lab_CustomUpgradeTitle.Text = App.LocManager["FirmwarePage_CustomUpgrade"];
        lab_CustomUpgradeModel.Text = App.LocManager["DevicePage_Model"];
        lab_CustomUpgradeSelectFWVer.Text = App.LocManager["CustUpgradePage_SelectFWVer"];
        lab_CustomUpgradeSilent.Text = App.LocManager["CustUpgradePage_Silent"];
        lab_CustomUpgradeName.Text = App.LocManager["DevicePage_Name"];
        lab_CustomUpgradeModel2.Text = App.LocManager["DevicePage_Model"];
        lab_CustomUpgradeOrigVer.Text = App.LocManager["CustUpgradePage_OrigVer"];
        lab_CustomUpgradeStatus.Text = App.LocManager["DevicePage_Status"];
        lab_CustomUpgradeUpgrade.Text = App.LocManager["CustUpgradePage_Upgrade"];
        lab_CustomUpgradeCancel.Text = App.LocManager["StartPage_Cancel"];

    }

    private async void OnPopupBindingContextChanged(object sender, EventArgs e)
    {
        // Runs Loadede only for the first context, so later BindingContext changes do not reload.
        if (_hasInitialized) return;
        _hasInitialized = true;
        await ((CustomUpgradeViewModel)BindingContext).Loadede();
    }

    private void OnCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        CustomUpgradeViewModel vm = (CustomUpgradeViewModel)BindingContext;

        // Unchecking any item clears AllDeleteSelect; checking one leaves it as it is.
        if (!e.Value)
        {
            vm.AllDeleteSelect = false;
        }
    }

    private void PageSwitcherHandle(object sender, TextChangedEventArgs e)
    {
        try
        {
            var entry = sender as Entry;
            if (entry != null)
            {
                // Keeps digits only, e.g. "1a2" becomes "12". Writing it back raises TextChanged
                // again, but that pass finds the text unchanged and stops.
                string filteredText = new string(e.NewTextValue.Where(char.IsDigit).ToArray());

                // 如果有非數字字符，更新Entry的內容
                if (entry.Text != filteredText)
                {
                    entry.Text = filteredText;
                }
            }
        }
        catch
        {

        }
    }

    private void PageSwitcherEnter(object sender, EventArgs e)
    {
        if (BindingContext is CustomUpgradeViewModel viewModel)
        {
            // Enter applies the typed page number through the view model.
            viewModel.PageSwitcherEntry();
        }
    }
}
