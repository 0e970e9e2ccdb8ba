using CommunityToolkit.Mvvm.ComponentModel;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels;
using SmartDockDeploymentApp.ViewModels.Gen2;

namespace SmartDockDeploymentApp.Pages.Gen2;

public partial class IPRangePage : ContentPage
{
    private DataTemplate CreateIPItemTemplate()
    {
        // The factory runs once per row, so each row gets its own grid, label and button.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10,
                Padding = new Thickness(10, 5),
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center
            };

            var ipLabel = new Label
            {
                FontFamily = "RobotoRegular",
                Style = FindStaticResource("LabelStyleBody1") as Style,
                FontSize = 14,
                TextColor = FindStaticResource("Greyscale700") as Color,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };
            Grid.SetColumn(ipLabel, 0);
            ipLabel.SetBinding(Label.TextProperty, "IP");
            grid.Children.Add(ipLabel);

            var deleteButton = new Button
            {
                ImageSource = ImageSource.FromFile("img_delete3.png"),
                Margin = new Thickness(0),
                WidthRequest = 10,
                HeightRequest = 10,
                Padding = new Thickness(12),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Background = Brush.Transparent,
                BorderColor = Colors.Transparent
            };
            Grid.SetColumn(deleteButton, 1);
            // The source is the page, not the row, so the command is looked up on the page's
            // BindingContext; the row's own context is a single address item.
            deleteButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.TaskDeleteIPCommand", source: this));
            // "." passes the whole row item, not just its IP text, as the command parameter.
            deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(deleteButton);

            return grid;
        });
    }

    /// <summary>
    /// Page resources win over application resources with the same key. A missing key returns null,
    /// and the "as" casts above then leave the label's default style and color.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
