using System.Windows.Input;
using SmartDockDeploymentApp.Utils;

namespace SmartDockDeploymentApp.Views.AddDevice;

public partial class ScannedView : ContentView
{
    public static readonly BindableProperty ScannedCountProperty =
        BindableProperty.Create(
            nameof(ScannedCount),
            typeof(int),
            typeof(ScannedView),
            0,
            BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var control = (ScannedView)bindable;
                // newValue arrives boxed as object, so interpolation formats the int for display.
                control.labelScannedCount.Text = $"{newValue}";
            });

    public int ScannedCount
    {
        get => (int)GetValue(ScannedCountProperty);
        set => SetValue(ScannedCountProperty, value);
    }

    public static readonly BindableProperty SelectedOfficeProperty =
        BindableProperty.Create(nameof(SelectedOffice), typeof(string), typeof(ScannedView), string.Empty, BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var control = (ScannedView)bindable;
            });

    public string SelectedOffice
    {
        get => (string)GetValue(SelectedOfficeProperty);
        set => SetValue(SelectedOfficeProperty, value);
    }

    public static readonly BindableProperty SelectedDepartmentProperty =
        BindableProperty.Create(nameof(SelectedDepartment), typeof(string), typeof(ScannedView), string.Empty, BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                var control = (ScannedView)bindable;
            });

    public string SelectedDepartment
    {
        get => (string)GetValue(SelectedDepartmentProperty);
        set => SetValue(SelectedDepartmentProperty, value);
    }

    public ICommand OfficeTappedCommand
    {
        get => (ICommand)GetValue(OfficeTappedCommandProperty);
        set => SetValue(OfficeTappedCommandProperty, value);
    }

    public static readonly BindableProperty OfficeTappedCommandProperty =
        BindableProperty.Create(nameof(OfficeTappedCommand), typeof(ICommand), typeof(ScannedView), null, BindingMode.TwoWay);

    public ICommand DepartmentTappedCommand
    {
        get => (ICommand)GetValue(DepartmentTappedCommandProperty);
        set => SetValue(DepartmentTappedCommandProperty, value);
    }

    public static readonly BindableProperty DepartmentTappedCommandProperty =
        BindableProperty.Create(nameof(DepartmentTappedCommand), typeof(ICommand), typeof(ScannedView), null, BindingMode.TwoWay);

    public ScannedView()
    {
        InitializeComponent();

        // Must run after InitializeComponent, which creates Circular_Progress. It replaces the
        // StatusSuccess500 colour set in XAML with the app colour.
        Circular_Progress.Color = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);

        Language_Initial();
    }

    private void Language_Initial()
    {
        // Replaces the "Scanned Devices" text from XAML with the localized string for this key.
        lab_ScannedDevice.Text = App.LocManager["ScannedDeviceView_Title"];
    }
    private void OnOfficeTapped(object sender, EventArgs e)
    {
        // With no command bound, the tap does nothing. The view itself is passed as the parameter,
        // so the handler can read SelectedOffice and SelectedDepartment from it.
        OfficeTappedCommand?.Execute(this);
    }

    private void OnDepartmentTapped(object sender, EventArgs e)
    {
        // Same contract as the office tap: no command means no action, and the parameter is this
        // view.
        DepartmentTappedCommand?.Execute(this);
    }
}
