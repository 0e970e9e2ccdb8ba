using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using UraniumUI.Material.Controls;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

public partial class CustomUpgrade : CommunityToolkit.Maui.Views.Popup
{
    // The named controls that InitializeComponent builds and Language_Initial relabels.
    private Label lab_CustomUpgradeTitle, lab_CustomUpgradeModel, lab_CustomUpgradeSelectFWVer, lab_CustomUpgradeSilent;
    /// <summary>
    /// These are the dock list column headers. lab_CustomUpgradeModel2 is a separate Label from
    /// lab_CustomUpgradeModel because one view can have only one parent.
    /// </summary>
    private Label lab_CustomUpgradeName, lab_CustomUpgradeModel2, lab_CustomUpgradeOrigVer, lab_CustomUpgradeStatus;
    /// <summary>
    /// Entry.Text binds two-way to PageValueOfFWUpgrade by default. PageSwitcherHandle runs on
    /// every text change, including values the binding pushes in.
    /// </summary>
    private Entry PageSwitcher;
    /// <summary>
    /// Both buttons take their colour from Btn_Color: Upgrade uses it as the background, and Cancel
    /// uses it for text and border.
    /// </summary>
    private Button lab_CustomUpgradeUpgrade, lab_CustomUpgradeCancel;

    /// <summary>
    /// Every field listed in MemberNotNull must be assigned in this method, or nullable analysis
    /// trusts a false promise. The three resource keys must exist in the application resources,
    /// since the indexer throws on a missing key. Drop-downs show "All" while their text binding is
    /// unresolved.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeTitle))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeModel))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeSelectFWVer))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeSilent))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeName))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeModel2))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeOrigVer))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeStatus))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(PageSwitcher))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeUpgrade))]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(lab_CustomUpgradeCancel))]
	private void InitializeComponent()
	{
		var bodyStyle = (Style)Application.Current.Resources["LabelStyleBody1"];
		var headerStyle = (Style)Application.Current.Resources["GridHeaderLabelStyle"];
		var greyscale700 = (Color)Application.Current.Resources["Greyscale700"];

		CanBeDismissedByTappingOutsideOfPopup = true;
		Size = new Microsoft.Maui.Graphics.Size(1100, 614);

		var root = new Grid
		{
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(new GridLength(300)),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)),
			WidthRequest = 1000,
			RowSpacing = 20
		};

		// Title
		var titleGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto))
		};
		lab_CustomUpgradeTitle = new Label
		{
			Text = "Custom Upgrade",
			TextColor = Colors.Black,
			FontFamily = "Segoe UI",
			FontSize = 22,
			VerticalOptions = LayoutOptions.Center
		};
		titleGrid.Add(lab_CustomUpgradeTitle, 0, 0);
		root.Add(titleGrid, 0, 0);

		var separator = new BoxView
		{
			HeightRequest = 1,
			BackgroundColor = Colors.Gray,
			HorizontalOptions = LayoutOptions.Fill
		};
		root.Add(separator, 0, 1);

		// Model, version and reboot option selectors
		ButtonView CreateDropDown(double width, string commandPath, string textPath)
		{
			var dropDown = new ButtonView
			{
				WidthRequest = width,
				HeightRequest = 32,
				Margin = new Thickness(0, -10, 0, 0),
				HorizontalOptions = LayoutOptions.Start,
				MinimumHeightRequest = 14,
				Padding = new Thickness(-5),
				BackgroundColor = Colors.White,
				Stroke = Brush.Gray,
				StrokeThickness = 1,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) }
			};
			dropDown.SetBinding(ButtonView.PressedCommandProperty, commandPath);

			var content = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)),
				Padding = new Thickness(9)
			};
			var text = new Label
			{
				FontFamily = "RobotoRegular",
				Margin = new Thickness(5, 2, 0, 0),
				FontSize = 13,
				Style = bodyStyle,
				TextColor = greyscale700
			};
			text.SetBinding(Label.TextProperty, new Binding(textPath) { FallbackValue = "All" });
			content.Add(text, 0, 0);
			content.Add(new Image
			{
				Source = ImageSource.FromFile("img_drop_down.png"),
				WidthRequest = 20,
				HeightRequest = 20
			}, 1, 0);
			dropDown.Content = content;
			return dropDown;
		}

		var optionsGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)),
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)),
			ColumnSpacing = 10,
			RowSpacing = 10
		};

		lab_CustomUpgradeModel = new Label
		{
			Margin = new Thickness(5, 0, 0, 0),
			HorizontalOptions = LayoutOptions.Start,
			TextColor = Colors.Black,
			Text = "Model"
		};
		optionsGrid.Add(lab_CustomUpgradeModel, 0, 0);
		optionsGrid.Add(CreateDropDown(200, "SelectModelCommand", "SelectModel"), 0, 1);

		lab_CustomUpgradeSelectFWVer = new Label
		{
			Margin = new Thickness(5, 0, 0, 0),
			HorizontalOptions = LayoutOptions.Start,
			WidthRequest = 250,
			TextColor = Colors.Black,
			Text = "Upgrade version"
		};
		optionsGrid.Add(lab_CustomUpgradeSelectFWVer, 1, 0);
		optionsGrid.Add(CreateDropDown(280, "SelectFirmwarePacketCommand", "SelectFirmwarePacket"), 1, 1);

		lab_CustomUpgradeSilent = new Label
		{
			Margin = new Thickness(5, 0, 0, 0),
			HorizontalOptions = LayoutOptions.Start,
			WidthRequest = 250,
			TextColor = Colors.Black,
			Text = "Update and reboot option"
		};
		optionsGrid.Add(lab_CustomUpgradeSilent, 2, 0);
		optionsGrid.Add(CreateDropDown(430, "SelectSilentModeCommand", "SelectSilentMode"), 2, 1);

		root.Add(optionsGrid, 0, 2);

		// Dock list
		var listGrid = new Grid
		{
			RowSpacing = 0,
			Margin = new Thickness(0, 0, 0, 0),
			Padding = new Thickness(0, 0, 0, 0),
			BackgroundColor = Colors.White
		};

		var dockList = new CollectionView
		{
			ItemsLayout = LinearItemsLayout.Vertical,
			SelectionMode = SelectionMode.Single,
			VerticalOptions = LayoutOptions.Fill,
			VerticalScrollBarVisibility = ScrollBarVisibility.Always
		};
		dockList.SetBinding(ItemsView.ItemsSourceProperty, "Filter_Docks_ShowOnUI");
		dockList.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, "SelectDocksCommand");
		dockList.SetBinding(SelectableItemsView.SelectedItemProperty, "Select_Dock");

		var header = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(new GridLength(50)),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(new GridLength(150))),
			ColumnSpacing = 0,
			Padding = new Thickness(0, 0)
		};

		var selectAll = new CheckBox
		{
			VerticalOptions = LayoutOptions.Center,
			Color = Color.FromRgb(128, 128, 128),
			HorizontalOptions = LayoutOptions.Start
		};
		selectAll.SetBinding(CheckBox.IsCheckedProperty, "AllDeleteSelect", BindingMode.TwoWay);
		header.Add(selectAll, 0, 0);

		Label CreateHeader(string text)
		{
			return new Label
			{
				Style = headerStyle,
				Text = text,
				TextColor = greyscale700,
				VerticalTextAlignment = TextAlignment.Center,
				LineBreakMode = LineBreakMode.MiddleTruncation
			};
		}

		lab_CustomUpgradeName = CreateHeader("Name");
		header.Add(lab_CustomUpgradeName, 1, 0);
		lab_CustomUpgradeModel2 = CreateHeader("Model");
		header.Add(lab_CustomUpgradeModel2, 2, 0);
		lab_CustomUpgradeOrigVer = CreateHeader("Original Version");
		lab_CustomUpgradeOrigVer.IsVisible = true;
		header.Add(lab_CustomUpgradeOrigVer, 3, 0);
		lab_CustomUpgradeStatus = CreateHeader("Status");
		lab_CustomUpgradeStatus.IsVisible = true;
		header.Add(lab_CustomUpgradeStatus, 4, 0);

		dockList.Header = header;
		dockList.ItemTemplate = CreateDeviceItemTemplate();
		listGrid.Add(dockList);
		root.Add(listGrid, 0, 3);

		// Paging
		var pager = new Grid
		{
			BackgroundColor = Colors.White,
			IsVisible = true,
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)),
			Padding = new Thickness(0),
			Margin = new Thickness(0, -15, 0, 0),
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.End
		};

		var previousPage = new ImageButton
		{
			Source = ImageSource.FromFile("img_drop_left.png"),
			HeightRequest = 24,
			WidthRequest = 24,
			BackgroundColor = Colors.Transparent
		};
		previousPage.SetBinding(ImageButton.CommandProperty, "PreviousPageCommand");
		pager.Add(previousPage, 0, 0);

		var pageLabel = new Label
		{
			WidthRequest = 70,
			VerticalOptions = LayoutOptions.Center,
			TextColor = Colors.Gray,
			Margin = new Thickness(10, 0)
		};
		pageLabel.SetBinding(Label.TextProperty, "PageLabelOfFWUpgrade");
		pager.Add(pageLabel, 1, 0);

		PageSwitcher = new Entry
		{
			TextColor = Colors.Gray,
			Background = Brush.WhiteSmoke
		};
		PageSwitcher.TextChanged += PageSwitcherHandle;
		PageSwitcher.SetBinding(Entry.TextProperty, "PageValueOfFWUpgrade");
		PageSwitcher.Completed += PageSwitcherEnter;
		PageSwitcher.Placeholder = " ";
		PageSwitcher.HeightRequest = 35;
		PageSwitcher.MinimumHeightRequest = 35;
		PageSwitcher.VerticalOptions = LayoutOptions.Center;
		pager.Add(PageSwitcher, 2, 0);

		var nextPage = new ImageButton
		{
			Source = ImageSource.FromFile("img_drop_right.png"),
			HeightRequest = 24,
			WidthRequest = 24,
			BackgroundColor = Colors.Transparent,
			Margin = new Thickness(10, 0, 0, 0)
		};
		nextPage.SetBinding(ImageButton.CommandProperty, "NextPageCommand");
		pager.Add(nextPage, 3, 0);

		root.Add(pager, 0, 4);

		// Actions
		var actions = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)),
			RowSpacing = 0,
			Margin = new Thickness(0, 0, 0, 0),
			Padding = new Thickness(0, 0, 0, 0),
			BackgroundColor = Colors.White
		};

		lab_CustomUpgradeUpgrade = new Button
		{
			CornerRadius = 7,
			HorizontalOptions = LayoutOptions.End,
			Text = "Upgrade",
			TextColor = Colors.White,
			WidthRequest = 140,
			Margin = new Thickness(10, -10, 0, 0),
			Padding = new Thickness(20, 0)
		};
		lab_CustomUpgradeUpgrade.SetBinding(Button.CommandProperty, "CustomUpgradeCommand");
		lab_CustomUpgradeUpgrade.SetBinding(VisualElement.BackgroundColorProperty, "Btn_Color");
		actions.Add(lab_CustomUpgradeUpgrade, 1, 0);

		lab_CustomUpgradeCancel = new Button
		{
			CornerRadius = 7,
			HorizontalOptions = LayoutOptions.End,
			Text = "Cancel",
			WidthRequest = 140,
			Margin = new Thickness(10, -10, 0, 0),
			Padding = new Thickness(20, 0),
			BackgroundColor = Colors.White
		};
		lab_CustomUpgradeCancel.SetBinding(Button.TextColorProperty, "Btn_Color");
		lab_CustomUpgradeCancel.SetBinding(Button.BorderColorProperty, "Btn_Color");
		lab_CustomUpgradeCancel.SetBinding(Button.CommandProperty, "CancelCommand");
		actions.Add(lab_CustomUpgradeCancel, 2, 0);

		root.Add(actions, 0, 5);

		Content = new Frame
		{
			CornerRadius = 20,
			BackgroundColor = Colors.White,
			Padding = new Thickness(20),
			HasShadow = true,
			Content = root
		};
	}
}
