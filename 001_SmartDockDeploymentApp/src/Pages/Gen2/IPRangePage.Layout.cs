using SmartDockDeploymentApp.ViewModels.Gen2;

namespace SmartDockDeploymentApp.Pages.Gen2;

public partial class IPRangePage : ContentPage
{
    private IPRangePage PageNameIPRange;
    private Image Img_Welcome_IPRange;
    private Label lab_IPofDevice;
    private Label lab_Scanning;
    private Label lab_DiscoveredList;
    private Label lab_IPRangeTitle1;
    private Label lab_IPRangeTitle2;
    private CheckBox Ckb_DefaultIPSelect;
    /// <summary>
    /// Ckb_CustomSelect and Ckb_CustomSelect_IPv6 bind the same CustomSelect path and
    /// CustIPSelectCommand. Toggling one therefore moves the other once the binding updates.
    /// </summary>
    private CheckBox Ckb_CustomSelect;
    private Entry Ety_IP_2;
    private Entry Ety_Subnet;
    private Entry Ety_HostID1;
    private Entry Ety_HostID2;
    private ImageButton Ibtn_CreatIP;
    /// <summary>
    /// The multicast, start-address and range rows show only when IsIPv6 is true, and the IPv4 rows
    /// only when IsIPv4 is true.
    /// </summary>
    private CheckBox Ckb_Multicast_IPv6;
    private Entry Ety_IPv6MulticastLimit;
    private CheckBox Ckb_CustomSelect_IPv6;
    private Entry Ety_IPv6StartAddress;
    private Entry Ety_IPv6ScanQty;
    private ImageButton Ibtn_CreatIPv6;
    /// <summary>
    /// Its row has IsVisible false and no visibility binding, so these controls stay hidden while
    /// their bindings stay active.
    /// </summary>
    private CheckBox Ckb_CustomRangeSelect_IPv6;
    private Entry Ety_IPv6PrefixLength;
    private Label PrefixPartLabel;
    private Label VariablePartLabel;
    private Entry Ety_IPv6Range1;
    private Entry Ety_IPv6Range2;
    private ImageButton Ibtn_CreatIPv6Range;
    private Button BackButton;
    private Button NextStage;

    /// <summary>
    /// Null whenever BindingContext is not an IPRangeViewModel.
    /// </summary>
    private IPRangeViewModel _viewModel => BindingContext as IPRangeViewModel;

    public IPRangePage(IPRangeViewModel viewModel) : this()
    {
        // this() must run before the injected view model is assigned. It sets its own
        // IPRangeViewModel as BindingContext, so assigning afterwards makes every binding resolve
        // against the injected instance.
        BindingContext = viewModel;
    }

    /// <summary>
    /// Builds the whole page in code. Bindings are set by path name against whichever
    /// BindingContext is current, so they follow later reassignment.
    /// </summary>
    private void InitializeComponent()
    {
        PageNameIPRange = this;
        Shell.SetNavBarIsVisible(this, false);
        Title = "IPRangePage";
        BindingContext = new IPRangeViewModel();

        var rootGrid = new Grid
        {
            BackgroundColor = Colors.White,
            ColumnDefinitions = Columns(new GridLength(200), GridLength.Star, new GridLength(1))
        };

        Img_Welcome_IPRange = new Image
        {
            Aspect = Aspect.AspectFill,
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Center,
            Opacity = 1
        };
        Img_Welcome_IPRange.SetBinding(Image.SourceProperty, "LeftSideImg");
        Grid.SetColumn(Img_Welcome_IPRange, 0);
        rootGrid.Add(Img_Welcome_IPRange);

        var contentGrid = new Grid
        {
            Padding = new Thickness(20, 0),
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            ColumnDefinitions = Columns(GridLength.Auto),
            HorizontalOptions = LayoutOptions.Center
        };
        contentGrid.SetBinding(VisualElement.OpacityProperty, "LeavePageOpacity");
        Grid.SetColumn(contentGrid, 1);

        // Step indicator
        var stepsLayout = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 60, 0, 0)
        };
        Grid.SetRow(stepsLayout, 0);
        lab_IPofDevice = CreateStepLabel("IP of Devices", Colors.Black);
        lab_Scanning = CreateStepLabel("Scanning", Colors.Gray);
        lab_DiscoveredList = CreateStepLabel("Discovered device list", Colors.Gray);
        stepsLayout.Add(lab_IPofDevice);
        stepsLayout.Add(CreateChevron());
        stepsLayout.Add(lab_Scanning);
        stepsLayout.Add(CreateChevron());
        stepsLayout.Add(lab_DiscoveredList);
        contentGrid.Add(stepsLayout);

        var rangeLayout = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(60, 60, 0, 0)
        };
        Grid.SetRow(rangeLayout, 1);

        lab_IPRangeTitle1 = new Label
        {
            Text = "Please select the IP range where your devices are located.",
            FontFamily = "RobotoRegular",
            TextColor = Colors.Black,
            FontSize = 20,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 0, 45, 0),
            FontAttributes = FontAttributes.None
        };
        rangeLayout.Add(lab_IPRangeTitle1);

        lab_IPRangeTitle2 = new Label
        {
            Text = "Note: The more ranges you select, the longer the scan will take.",
            Margin = new Thickness(0, 20, 0, 0),
            TextColor = Colors.Black,
            FontFamily = "RobotoRegular",
            FontSize = 16,
            FontAttributes = FontAttributes.None
        };
        rangeLayout.Add(lab_IPRangeTitle2);

        // IPv4 default range
        var defaultIPGrid = new Grid
        {
            ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star),
            Padding = new Thickness(10),
            Margin = new Thickness(70, 40, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };
        defaultIPGrid.SetBinding(VisualElement.IsVisibleProperty, "IsIPv4");
        Ckb_DefaultIPSelect = CreateCheckBox("DefaultIPSelect", "DefaultIPSelectCommand", BindingMode.Default);
        Ckb_DefaultIPSelect.HorizontalOptions = LayoutOptions.Center;
        defaultIPGrid.Add(Ckb_DefaultIPSelect);
        var defaultIPLabel = CreateLabel(1, null, Thickness.Zero, Colors.Black);
        defaultIPLabel.SetBinding(Label.TextProperty, "DefaultIP");
        AddTapCommand(defaultIPLabel, "LabelDefaultIPSelectCommand");
        defaultIPGrid.Add(defaultIPLabel);
        rangeLayout.Add(defaultIPGrid);

        // IPv4 custom range
        var customIPGrid = new Grid
        {
            Padding = new Thickness(10),
            ColumnDefinitions = Columns(Enumerable.Repeat(GridLength.Auto, 10).ToArray()),
            Margin = new Thickness(70, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };
        customIPGrid.SetBinding(VisualElement.IsVisibleProperty, "IsIPv4");
        Ckb_CustomSelect = CreateCheckBox("CustomSelect", "CustIPSelectCommand", BindingMode.TwoWay);
        customIPGrid.Add(Ckb_CustomSelect);
        var customIPLabel = CreateLabel(1, null, Thickness.Zero, Colors.Black);
        customIPLabel.SetBinding(Label.TextProperty, "CustomIP");
        AddTapCommand(customIPLabel, "LabelCustIPSelectCommand");
        customIPGrid.Add(customIPLabel);

        Ety_IP_2 = CreateEntry(2, "IP_2", "", 52);
        Ety_IP_2.Margin = new Thickness(5, 0, 0, 0);
        Ety_IP_2.TextChanged += OnEntryTextChanged;
        customIPGrid.Add(Ety_IP_2);
        customIPGrid.Add(CreateLabel(3, ".", new Thickness(5, 0, 0, 0), null));

        Ety_Subnet = CreateEntry(4, "IP_3", "", 52);
        Ety_Subnet.Margin = new Thickness(5, 0, 0, 0);
        Ety_Subnet.TextChanged += OnEntryTextChanged;
        customIPGrid.Add(Ety_Subnet);
        customIPGrid.Add(CreateLabel(5, ".", new Thickness(5, 0, 0, 0), null));

        Ety_HostID1 = CreateEntry(6, "IP_4_1", "", 52);
        Ety_HostID1.Margin = new Thickness(5, 0, 0, 0);
        Ety_HostID1.TextChanged += OnEntryTextChanged;
        customIPGrid.Add(Ety_HostID1);
        customIPGrid.Add(CreateLabel(7, "~", new Thickness(5, 0, 0, 0), null));

        Ety_HostID2 = CreateEntry(8, "IP_4_2", "", 52);
        Ety_HostID2.Margin = new Thickness(5, 0, 0, 0);
        Ety_HostID2.TextChanged += OnEntryTextChanged;
        customIPGrid.Add(Ety_HostID2);

        Ibtn_CreatIP = CreateAddButton(9, "AddCustIPCommand");
        customIPGrid.Add(Ibtn_CreatIP);
        rangeLayout.Add(customIPGrid);

        // IPv6 multicast discovery
        var multicastGrid = new Grid
        {
            Padding = new Thickness(10),
            ColumnDefinitions = Columns(GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Star),
            Margin = new Thickness(70, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };
        multicastGrid.SetBinding(VisualElement.IsVisibleProperty, "IsIPv6");
        Ckb_Multicast_IPv6 = CreateCheckBox("IPv6MulticastSelect", "MulticastSelectCommand", BindingMode.Default);
        multicastGrid.Add(Ckb_Multicast_IPv6);
        var multicastLabel = CreateLabel(1, "IPv6 Multicast Discovery (ff02::1)", new Thickness(0, 0, 10, 0), Colors.Black);
        AddTapCommand(multicastLabel, "LabelMulticastSelectCommand");
        multicastGrid.Add(multicastLabel);
        multicastGrid.Add(CreateLabel(2, "Max Devices:", new Thickness(10, 0, 5, 0), Colors.Black));
        Ety_IPv6MulticastLimit = CreateEntry(3, "IPv6MulticastLimit", "254", 60);
        Ety_IPv6MulticastLimit.TextChanged += OnIPv6MulticastLimitTextChanged;
        multicastGrid.Add(Ety_IPv6MulticastLimit);
        rangeLayout.Add(multicastGrid);

        // IPv6 start address and quantity
        var ipv6StartGrid = new Grid
        {
            Padding = new Thickness(10),
            ColumnDefinitions = Columns(GridLength.Auto, GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto, GridLength.Auto),
            Margin = new Thickness(70, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Start
        };
        ipv6StartGrid.SetBinding(VisualElement.IsVisibleProperty, "IsIPv6");
        Ckb_CustomSelect_IPv6 = CreateCheckBox("CustomSelect", "CustIPSelectCommand", BindingMode.TwoWay);
        ipv6StartGrid.Add(Ckb_CustomSelect_IPv6);
        var startIPLabel = CreateLabel(1, "Start IP:", new Thickness(0, 0, 10, 0), Colors.Black);
        AddTapCommand(startIPLabel, "LabelCustIPSelectCommand");
        ipv6StartGrid.Add(startIPLabel);

        Ety_IPv6StartAddress = CreateEntry(2, "IPv6StartAddress", "fe80::1 or 2404:xxxx::1", -1);
        Ety_IPv6StartAddress.MinimumWidthRequest = 300;
        Ety_IPv6StartAddress.TextChanged += OnIPv6StartAddressTextChanged;
        Ety_IPv6StartAddress.Completed += OnIPv6StartAddressCompleted;
        ipv6StartGrid.Add(Ety_IPv6StartAddress);

        ipv6StartGrid.Add(CreateLabel(3, "Qty:", new Thickness(10, 0, 5, 0), null));
        Ety_IPv6ScanQty = CreateEntry(4, "IPv6ScanQuantity", "254", 60);
        Ety_IPv6ScanQty.TextChanged += OnIPv6ScanQtyTextChanged;
        ipv6StartGrid.Add(Ety_IPv6ScanQty);

        Ibtn_CreatIPv6 = CreateAddButton(5, "AddCustIPv6Command");
        ipv6StartGrid.Add(Ibtn_CreatIPv6);
        rangeLayout.Add(ipv6StartGrid);

        // IPv6 target range (hidden)
        var ipv6RangeGrid = new Grid
        {
            Padding = new Thickness(10),
            ColumnDefinitions = Columns(Enumerable.Repeat(GridLength.Auto, 10).ToArray()),
            Margin = new Thickness(70, 0, 0, 0),
            IsVisible = false,
            HorizontalOptions = LayoutOptions.Start
        };
        Ckb_CustomRangeSelect_IPv6 = CreateCheckBox("IPv6CustomRangeSelect", "IPv6CustomRangeSelectCommand", BindingMode.TwoWay);
        ipv6RangeGrid.Add(Ckb_CustomRangeSelect_IPv6);
        var targetRangeLabel = CreateLabel(1, "Target IPv6 Range:", new Thickness(0, 0, 10, 0), Colors.Black);
        AddTapCommand(targetRangeLabel, "LabelIPv6CustomRangeSelectCommand");
        ipv6RangeGrid.Add(targetRangeLabel);
        ipv6RangeGrid.Add(CreateLabel(2, "/", new Thickness(0, 0, 5, 0), Colors.Black));

        Ety_IPv6PrefixLength = CreateEntry(3, "IPv6PrefixLengthString", "64", 40);
        Ety_IPv6PrefixLength.TextChanged += OnIPv6EntryTextChanged;
        ToolTipProperties.SetText(Ety_IPv6PrefixLength, "1~128");
        ipv6RangeGrid.Add(Ety_IPv6PrefixLength);

        var addressPartsLayout = new HorizontalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetColumn(addressPartsLayout, 4);
        PrefixPartLabel = new Label
        {
            FontSize = 16,
            TextColor = Color.FromRgb(224, 128, 128),
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.NoWrap
        };
        addressPartsLayout.Add(PrefixPartLabel);
        addressPartsLayout.Add(new Label
        {
            Text = ":",
            FontSize = 16,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center
        });
        VariablePartLabel = new Label
        {
            FontSize = 16,
            TextColor = Colors.Black,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap
        };
        addressPartsLayout.Add(VariablePartLabel);
        ipv6RangeGrid.Add(addressPartsLayout);

        Ety_IPv6Range1 = CreateEntry(5, "IPv6Range_1", "1", 70);
        Ety_IPv6Range1.TextChanged += OnIPv6EntryTextChanged;
        ToolTipProperties.SetText(Ety_IPv6Range1, "0~65535");
        ipv6RangeGrid.Add(Ety_IPv6Range1);
        ipv6RangeGrid.Add(CreateLabel(6, "~", new Thickness(5, 0, 5, 0), null));

        Ety_IPv6Range2 = CreateEntry(7, "IPv6Range_2", "254", 70);
        Ety_IPv6Range2.TextChanged += OnIPv6EntryTextChanged;
        ToolTipProperties.SetText(Ety_IPv6Range2, "0~65535");
        ipv6RangeGrid.Add(Ety_IPv6Range2);

        Ibtn_CreatIPv6Range = CreateAddButton(8, "AddCustIPv6RangeCommand");
        ipv6RangeGrid.Add(Ibtn_CreatIPv6Range);
        rangeLayout.Add(ipv6RangeGrid);

        contentGrid.Add(rangeLayout);

        // Custom range list
        var customIPsScroll = new ScrollView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Margin = new Thickness(70, -10, 0, 0)
        };
        Grid.SetRow(customIPsScroll, 2);
        var customIPsLayout = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0)
        };
        var customIPsView = new CollectionView
        {
            ItemsLayout = LinearItemsLayout.Vertical,
            SelectionMode = SelectionMode.Single
        };
        customIPsView.SetBinding(ItemsView.ItemsSourceProperty, "CustomIPs");
        customIPsView.SetBinding(SelectableItemsView.SelectedItemProperty, "selectCustomIP");
        customIPsView.ItemTemplate = CreateIPItemTemplate();
        customIPsLayout.Add(customIPsView);
        customIPsScroll.Content = customIPsLayout;
        contentGrid.Add(customIPsScroll);

        // Navigation buttons
        var buttonsLayout = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 26,
            Margin = new Thickness(0, 20, 0, 60)
        };
        Grid.SetRow(buttonsLayout, 3);

        BackButton = new Button
        {
            Text = "Back",
            FontFamily = "RobotoRegular",
            FontSize = 16,
            FontAttributes = FontAttributes.None,
            BackgroundColor = Colors.White,
            BorderWidth = 1,
            WidthRequest = 122,
            HeightRequest = 37,
            CornerRadius = 4
        };
        BackButton.SetBinding(Button.CommandProperty, "BackPriCommand");
        BackButton.SetBinding(Button.TextColorProperty, "Btn_Color");
        BackButton.SetBinding(Button.BorderColorProperty, "Btn_Color");
        buttonsLayout.Add(BackButton);

        NextStage = new Button
        {
            Text = "Next",
            FontFamily = "RobotoRegular",
            FontSize = 16,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.None,
            WidthRequest = 122,
            HeightRequest = 37,
            CornerRadius = 4
        };
        NextStage.SetBinding(Button.CommandProperty, "NextStageCommand");
        NextStage.SetBinding(VisualElement.BackgroundColorProperty, "Btn_Color");
        buttonsLayout.Add(NextStage);

        contentGrid.Add(buttonsLayout);
        rootGrid.Add(contentGrid);

        Content = rootGrid;
    }

    private static ColumnDefinitionCollection Columns(params GridLength[] widths)
    {
        // Each width becomes one column, in order. Passing no widths gives an empty collection,
        // which lays the grid out as a single column.
        return new ColumnDefinitionCollection(widths.Select(width => new ColumnDefinition(width)).ToArray());
    }

    private static Label CreateStepLabel(string text, Color textColor)
    {
        return new Label
        {
            Text = text,
            FontFamily = "RobotoRegular",
            FontSize = 16,
            FontAttributes = FontAttributes.None,
            TextColor = textColor
        };
    }

    private static Image CreateChevron()
    {
        return new Image
        {
            Source = ImageSource.FromFile("img_chevron_right.png"),
            Aspect = Aspect.AspectFit,
            WidthRequest = 20,
            HeightRequest = 20
        };
    }

    private static Label CreateLabel(int column, string text, Thickness margin, Color textColor)
    {
        var label = new Label
        {
            FontSize = 16,
            Margin = margin,
            VerticalOptions = LayoutOptions.Center
        };
        // Callers pass null when Text is bound afterwards, leaving the property unset so the
        // binding owns it.
        if (text != null)
        {
            label.Text = text;
        }
        // A null color keeps the platform default text color.
        if (textColor != null)
        {
            label.TextColor = textColor;
        }
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// For IsChecked, BindingMode.Default uses the property's own default, which for CheckBox is
    /// two-way. Both modes passed by callers therefore write back.
    /// </summary>
    private static CheckBox CreateCheckBox(string isCheckedPath, string tapCommandPath, BindingMode mode)
    {
        var checkBox = new CheckBox
        {
            Color = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };
        // Tapping the box runs the tap command in addition to toggling IsChecked through the
        // binding.
        checkBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(isCheckedPath, mode));
        AddTapCommand(checkBox, tapCommandPath);
        // Every check box goes in column 0 of its row grid.
        Grid.SetColumn(checkBox, 0);
        return checkBox;
    }

    private static void AddTapCommand(View view, string commandPath)
    {
        var tap = new TapGestureRecognizer();
        // The recognizer inherits the view's BindingContext, so the command resolves against
        // whichever view model the page currently holds.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        view.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Passing -1 as width leaves WidthRequest unset, so the entry sizes from its grid column and
    /// MinimumWidthRequest.
    /// </summary>
    private static Entry CreateEntry(int column, string textPath, string placeholder, double width)
    {
        var entry = new Entry
        {
            FontSize = 16,
            TextColor = Colors.Black,
            BackgroundColor = Colors.WhiteSmoke,
            VerticalTextAlignment = TextAlignment.Center,
            Placeholder = placeholder,
            WidthRequest = width,
            MinimumHeightRequest = 20,
            HeightRequest = 32,
            VerticalOptions = LayoutOptions.Center
        };
        // Entry.Text binds two-way by default, so typed text is written back to the view model
        // path. The TextChanged handlers attached by callers also fire for values pushed in by the
        // binding.
        entry.SetBinding(Entry.TextProperty, textPath);
        Grid.SetColumn(entry, column);
        return entry;
    }

    private static ImageButton CreateAddButton(int column, string commandPath)
    {
        // Padding 12 on each side makes the tappable area larger than the 10 by 10 request.
        var button = new ImageButton
        {
            Margin = new Thickness(5, 0, 0, 0),
            WidthRequest = 10,
            HeightRequest = 10,
            Padding = new Thickness(12),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        button.SetBinding(ImageButton.CommandProperty, commandPath);
        // All add buttons share one bound image.
        button.SetBinding(ImageButton.SourceProperty, "Btn_Add");
        Grid.SetColumn(button, column);
        return button;
    }
}
