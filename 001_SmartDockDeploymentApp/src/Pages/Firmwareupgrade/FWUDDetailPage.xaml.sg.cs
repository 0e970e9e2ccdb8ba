using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade
{
	public partial class FWUDDetailPage : global::CommunityToolkit.Maui.Views.Popup
	{
		// The named controls that InitializeComponent builds and Language_Initial relabels.
		private Label lab_MessageLabel, lab_FWProgress, lab_Downloading, lab_Upgrading, lab_FWTotalDevices, lab_FWDeviceName;
		private Label lab_FWModel, lab_FWUpgradeVersion, lab_FWStatus, lab_FWProgress2;
		private ImageButton image1;
		private Entry PageSwitcher;

		/// <summary>
		/// Builds the popup in code; every field named in a MemberNotNull attribute must be
		/// assigned before returning. PageSwitcher's TextChanged handler is attached before its
		/// binding, so page values pushed through the binding also reach PageSwitcherHandle.
		/// </summary>
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_MessageLabel")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("image1")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWProgress")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_Downloading")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_Upgrading")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWTotalDevices")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWDeviceName")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWModel")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWUpgradeVersion")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWStatus")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("lab_FWProgress2")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("PageSwitcher")]
		private void InitializeComponent()
		{
			var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
			NameScope.SetNameScope(this, nameScope);

			void Register(string name, Element element)
			{
				nameScope.RegisterName(name, element);
				if (element.StyleId == null)
				{
					element.StyleId = name;
				}
			}

			static object FindResource(string key)
			{
				Application.Current.Resources.TryGetValue(key, out var value);
				return value;
			}

			Label CreateSummaryLabel(double leftMargin)
			{
				return new Label
				{
					FontSize = 14.0,
					Margin = new Thickness(leftMargin, 0.0, 0.0, 0.0),
					TextColor = (Color)FindResource("Greyscale500"),
					FontFamily = "Segoe UI",
					VerticalOptions = LayoutOptions.Center
				};
			}

			Label CreateHeaderLabel(string text, int column)
			{
				var label = new Label
				{
					Style = (Style)FindResource("GridHeaderLabelStyle")
				};
				Grid.SetColumn(label, column);
				label.Text = text;
				label.FontSize = 16.0;
				label.TextColor = (Color)FindResource("Greyscale500");
				label.VerticalTextAlignment = TextAlignment.Center;
				label.LineBreakMode = LineBreakMode.MiddleTruncation;
				return label;
			}

			CanBeDismissedByTappingOutsideOfPopup = true;
			Size = new Size(1100, 614);

			var frame = new Frame
			{
				CornerRadius = 20f,
				BackgroundColor = Colors.White,
				Padding = new Thickness(20.0),
				HasShadow = true
			};

			var rootGrid = new Grid
			{
				BackgroundColor = Colors.White
			};
			rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var tableRow = new RowDefinition();
			tableRow.SetBinding(RowDefinition.HeightProperty, "Show_Table_High");
			rootGrid.RowDefinitions.Add(tableRow);
			rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120.0) });

			// Title bar
			var titleGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
				Padding = new Thickness(20.0, 10.0, 50.0, 20.0)
			};
			Grid.SetRow(titleGrid, 0);

			lab_MessageLabel = new Label
			{
				Text = "Firmware Upgrade Detail",
				FontSize = 24.0,
				FontAttributes = FontAttributes.Bold,
				FontFamily = "Segoe UI",
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center
			};
			Register("lab_MessageLabel", lab_MessageLabel);
			titleGrid.Children.Add(lab_MessageLabel);

			var divider = new Border
			{
				Stroke = new SolidColorBrush(new Color(0.827451f, 0.827451f, 0.827451f, 1f)),
				StrokeThickness = 1.0,
				HeightRequest = 1.0,
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Start,
				Margin = new Thickness(0.0, 50.0, 0.0, 0.0)
			};
			Grid.SetColumnSpan(divider, 2);
			titleGrid.Children.Add(divider);

			image1 = new ImageButton
			{
				Source = ImageSource.FromFile("img_close2.png"),
				Aspect = Aspect.AspectFit,
				WidthRequest = 20.0,
				HeightRequest = 20.0,
				MinimumHeightRequest = 20.0,
				MinimumWidthRequest = 20.0,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
			};
			Grid.SetColumn(image1, 1);
			Register("image1", image1);
			titleGrid.Children.Add(image1);
			rootGrid.Children.Add(titleGrid);

			// Overall progress bar
			var progressGrid = new Grid
			{
				Padding = new Thickness(10.0, 10.0, 10.0, 10.0)
			};
			Grid.SetRow(progressGrid, 1);

			var progressBar = new ProgressBar
			{
				Margin = new Thickness(50.0, 10.0, 90.0, 10.0),
				ProgressColor = (Color)FindResource("StatusSuccess500")
			};
			progressBar.SetBinding(ProgressBar.ProgressProperty, "Task_of_FWUG1.Progress");
			progressBar.ScaleY = 2.0;
			progressGrid.Children.Add(progressBar);
			rootGrid.Children.Add(progressGrid);

			// Summary line
			var summaryStack = new HorizontalStackLayout
			{
				Padding = new Thickness(10.0, 0.0, 10.0, 0.0),
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetRow(summaryStack, 2);

			lab_FWProgress = CreateSummaryLabel(50.0);
			lab_FWProgress.Text = "Progress";
			Register("lab_FWProgress", lab_FWProgress);
			summaryStack.Children.Add(lab_FWProgress);

			var progressValueLabel = CreateSummaryLabel(10.0);
			progressValueLabel.SetBinding(Label.TextProperty, new Binding("Task_of_FWUG1.Progress", stringFormat: "{0:P0}"));
			summaryStack.Children.Add(progressValueLabel);

			lab_Downloading = CreateSummaryLabel(50.0);
			lab_Downloading.Text = "Downloading";
			Register("lab_Downloading", lab_Downloading);
			summaryStack.Children.Add(lab_Downloading);

			var downloadingValueLabel = CreateSummaryLabel(10.0);
			downloadingValueLabel.SetBinding(Label.TextProperty, "Task_of_FWUG1.Downloading");
			summaryStack.Children.Add(downloadingValueLabel);

			lab_Upgrading = CreateSummaryLabel(50.0);
			lab_Upgrading.Text = "Upgrading";
			Register("lab_Upgrading", lab_Upgrading);
			summaryStack.Children.Add(lab_Upgrading);

			var upgradingValueLabel = CreateSummaryLabel(10.0);
			upgradingValueLabel.SetBinding(Label.TextProperty, "Task_of_FWUG1.Upgrading");
			summaryStack.Children.Add(upgradingValueLabel);

			lab_FWTotalDevices = CreateSummaryLabel(400.0);
			lab_FWTotalDevices.Text = "Total Devices";
			Register("lab_FWTotalDevices", lab_FWTotalDevices);
			summaryStack.Children.Add(lab_FWTotalDevices);

			var deviceCountLabel = CreateSummaryLabel(10.0);
			deviceCountLabel.SetBinding(Label.TextProperty, "Task_of_FWUG1.DeviceNumber");
			summaryStack.Children.Add(deviceCountLabel);
			rootGrid.Children.Add(summaryStack);

			// Device table
			var listGrid = new Grid
			{
				RowSpacing = 8.0,
				Margin = new Thickness(25.0, 10.0, 0.0, -30.0),
				Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
				BackgroundColor = Colors.White
			};
			Grid.SetRow(listGrid, 3);

			var deviceList = new CollectionView();
			deviceList.SetBinding(ItemsView.ItemsSourceProperty, "FW_Upgeade_List_ShowOnUI");
			deviceList.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
			deviceList.SelectionMode = SelectionMode.Single;
			deviceList.SetBinding(SelectableItemsView.SelectionChangedCommandProperty, "SelectFWChangedCommand");
			deviceList.SetBinding(SelectableItemsView.SelectedItemProperty, "SelecterFW");
			deviceList.VerticalOptions = LayoutOptions.FillAndExpand;
			deviceList.VerticalScrollBarVisibility = ScrollBarVisibility.Always;

			var headerGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(new GridLength(160.0)),
					new ColumnDefinition(new GridLength(250.0)),
					new ColumnDefinition(new GridLength(190.0)),
					new ColumnDefinition(new GridLength(250.0)),
					new ColumnDefinition(new GridLength(150.0))),
				ColumnSpacing = 4.0,
				Padding = new Thickness(0.0, 18.0)
			};

			lab_FWDeviceName = CreateHeaderLabel("Device Name", 0);
			lab_FWDeviceName.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
			Register("lab_FWDeviceName", lab_FWDeviceName);
			headerGrid.Children.Add(lab_FWDeviceName);

			lab_FWModel = CreateHeaderLabel("Model", 1);
			Register("lab_FWModel", lab_FWModel);
			headerGrid.Children.Add(lab_FWModel);

			lab_FWUpgradeVersion = CreateHeaderLabel("Upgrade Version", 2);
			Register("lab_FWUpgradeVersion", lab_FWUpgradeVersion);
			headerGrid.Children.Add(lab_FWUpgradeVersion);

			lab_FWStatus = CreateHeaderLabel("Status", 3);
			Register("lab_FWStatus", lab_FWStatus);
			headerGrid.Children.Add(lab_FWStatus);

			lab_FWProgress2 = CreateHeaderLabel("Progress", 4);
			Register("lab_FWProgress2", lab_FWProgress2);
			headerGrid.Children.Add(lab_FWProgress2);

			deviceList.Header = headerGrid;

			deviceList.ItemTemplate = CreateUpgradeRowTemplate();
			listGrid.Children.Add(deviceList);
			rootGrid.Children.Add(listGrid);

			// Pager
			var pagerGrid = new Grid
			{
				BackgroundColor = Colors.White,
				IsVisible = true,
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Auto)),
				Padding = new Thickness(0.0),
				Margin = new Thickness(0.0, 0.0, 0.0, 20.0),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.End
			};
			Grid.SetRow(pagerGrid, 4);

			var previousButton = new ImageButton
			{
				Source = ImageSource.FromFile("img_drop_left.png"),
				HeightRequest = 24.0,
				WidthRequest = 24.0
			};
			Grid.SetColumn(previousButton, 0);
			previousButton.SetBinding(ImageButton.CommandProperty, "PreviousPageCommand");
			previousButton.BackgroundColor = Colors.Transparent;
			pagerGrid.Children.Add(previousButton);

			var pageLabel = new Label();
			Grid.SetColumn(pageLabel, 1);
			pageLabel.SetBinding(Label.TextProperty, "PageLabelOfFWUpgrade");
			pageLabel.WidthRequest = 70.0;
			pageLabel.VerticalOptions = LayoutOptions.Center;
			pageLabel.TextColor = Colors.Gray;
			pageLabel.Margin = new Thickness(10.0, 0.0);
			pagerGrid.Children.Add(pageLabel);

			PageSwitcher = new Entry
			{
				TextColor = Colors.Gray,
				Background = Brush.WhiteSmoke
			};
			Grid.SetColumn(PageSwitcher, 2);
			Register("PageSwitcher", PageSwitcher);
			PageSwitcher.TextChanged += PageSwitcherHandle;
			PageSwitcher.SetBinding(Entry.TextProperty, "PageValueOfFWUpgrade");
			PageSwitcher.Completed += PageSwitcherEnter;
			PageSwitcher.Placeholder = " ";
			PageSwitcher.HeightRequest = 35.0;
			PageSwitcher.MinimumHeightRequest = 35.0;
			PageSwitcher.VerticalOptions = LayoutOptions.Center;
			pagerGrid.Children.Add(PageSwitcher);

			var nextButton = new ImageButton
			{
				Source = ImageSource.FromFile("img_drop_right.png")
			};
			Grid.SetColumn(nextButton, 3);
			nextButton.SetBinding(ImageButton.CommandProperty, "NextPageCommand");
			nextButton.HeightRequest = 24.0;
			nextButton.WidthRequest = 24.0;
			nextButton.BackgroundColor = Colors.Transparent;
			nextButton.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
			pagerGrid.Children.Add(nextButton);
			rootGrid.Children.Add(pagerGrid);

			frame.Content = rootGrid;
			Content = frame;
		}
	}
}
