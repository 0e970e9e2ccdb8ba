using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Realms;
using SmartDockDeploymentApp.Models;
using SmartDockDeploymentApp.Pages.Device;
using SmartDockDeploymentApp.ViewModels;

namespace SmartDockDeploymentApp.Pages.Firmwareupgrade;

/// <summary>
/// Popup for firmware detail page
/// </summary>
public partial class FWUDDetailPage : Popup
{
    public FWUDDetailPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Template for one device row: name, model, upgrade version, status and progress.
    /// </summary>
    private DataTemplate CreateUpgradeRowTemplate()
    {
        // The factory runs for each realised row, so rows never share controls.
        return new DataTemplate(CreateUpgradeRow);
    }

    private Grid CreateUpgradeRow()
    {
        // Fixed widths keep columns aligned across rows whatever their content: 1000 units plus
        // four 4-unit gaps make each row 1016 wide.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(160)),
                new ColumnDefinition(new GridLength(250)),
                new ColumnDefinition(new GridLength(190)),
                new ColumnDefinition(new GridLength(250)),
                new ColumnDefinition(new GridLength(150))
            },
            ColumnSpacing = 4,
            Padding = new Thickness(0, 18)
        };

        grid.Add(CreateBodyLabel("DeviceName"), 0);
        grid.Add(CreateBodyLabel("Model"), 1);
        grid.Add(CreateBodyLabel("UpgradeVersion"), 2);

        var statusLabel = new Label
        {
            Style = (Style)FindResource("LabelStyleBody1"),
            FontSize = 14,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.MiddleTruncation
        };
        statusLabel.SetBinding(Label.TextProperty, "Status");
        // Unlike the other cells, the status colour comes from the item rather than Greyscale700.
        statusLabel.SetBinding(Label.TextColorProperty, "StatusColor");
        grid.Add(statusLabel, 3);

        var progressBar = new ProgressBar
        {
            Margin = new Thickness(0, 0, 30, 0)
        };
        // Binding paths must match the row item's property names exactly as written; an unmatched
        // path leaves the control's default value.
        progressBar.SetBinding(ProgressBar.ProgressColorProperty, "ProgreesColor");
        progressBar.SetBinding(VisualElement.IsVisibleProperty, "ProgressBarVisble");
        // ProgressBar expects a fraction from 0 to 1.
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");
        grid.Add(progressBar, 4);

        return grid;
    }

    private Label CreateBodyLabel(string textPath)
    {
        var label = new Label
        {
            Style = (Style)FindResource("LabelStyleBody1"),
            FontSize = 14,
            TextColor = (Color)FindResource("Greyscale700"),
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.MiddleTruncation
        };
        label.SetBinding(Label.TextProperty, textPath);
        return label;
    }

    private object FindResource(string key)
    {
        // Popup resources are searched before application resources, so a popup-level key
        // overrides an app-wide one; null comes back when neither holds the key.
        if (Resources != null && Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
        {
            return value;
        }

        return null;
    }
}
