using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Views;
using SmartDockShared;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

public partial class CustomUpgrade : Popup
{
    private DataTemplate CreateDeviceItemTemplate()
    {
        // The factory runs once for each row the list creates, so every row gets its own grid,
        // checkbox and handler subscription.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(50)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(150))
                },
                ColumnSpacing = 0,
                Padding = new Thickness(0, 0)
            };

            var checkBox = new CheckBox
            {
                WidthRequest = 100,
                HeightRequest = 50,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Color = Colors.Gray
            };
            Grid.SetColumn(checkBox, 0);
            // CheckedChanged fires on any IsChecked change, including values pushed in by this
            // binding, so OnCheckedChanged runs for binding updates as well as taps.
            checkBox.SetBinding(CheckBox.IsCheckedProperty, "BeSelectedToDelete");
            checkBox.CheckedChanged += OnCheckedChanged;
            grid.Children.Add(checkBox);

            grid.Children.Add(CreateCellLabel(1, "Name"));
            grid.Children.Add(CreateCellLabel(2, "ModelName"));
            grid.Children.Add(CreateCellLabel(3, "FirmwareMainVer"));
            grid.Children.Add(CreateCellLabel(4, "CustomUpgradeStatus"));

            return grid;
        });
    }

    /// <summary>
    /// Binding paths are resolved by name at runtime; a renamed property leaves the cell blank
    /// without a build error.
    /// </summary>
    private static Label CreateCellLabel(int column, string path)
    {
        var label = new Label
        {
            IsVisible = true,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.MiddleTruncation
        };
        Grid.SetColumn(label, column);
        // Dynamic resources follow later changes to the resource dictionary, such as theme
        // switches.
        label.SetDynamicResource(VisualElement.StyleProperty, "LabelStyleBody1");
        label.SetBinding(Label.TextProperty, path);
        label.SetDynamicResource(Label.TextColorProperty, "Greyscale700");
        return label;
    }
}
