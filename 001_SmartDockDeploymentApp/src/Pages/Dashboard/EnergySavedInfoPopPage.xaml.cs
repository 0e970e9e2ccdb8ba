using CommunityToolkit.Maui.Views;
using SmartDockDeploymentApp.ViewModels;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SmartDockDeploymentApp.Pages.Dashboard;

public partial class EnergySavedInfoPopPage : Popup
{
    public EnergySavedInfoPopPage()
    {
        InitializeComponent();

        this.BindingContext = App.DeviceViewModel1;
    }

    /// <summary>
    /// This function handles the validation logic for "it wage" and "energy cost" inputs when they change.
    /// </summary>
    /// <param name="sender">The input field that triggered the event, i.e., where the text has changed. It might be any type of input field, such as a text box.</param>
    /// <param name="e">It contains information about the new text value in the input field and the old text value before the change.</param>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var entry = sender as Entry;

        string text = e.NewTextValue;

        // Returning here lets the field be cleared.
        if (String.IsNullOrEmpty(text))
            return;

        string regex_String;
        double max;

        // Only the energy entry sets this AutomationId; every other entry gets the wage rules.
        if (entry?.AutomationId == "EnergyEntry")
        {
            regex_String = @"^[0-9]*\.?[0-9]{0,4}$";
            max = 5;
        }
        else
        {
            regex_String = @"^[0-9]*\.?[0-9]{0,2}$";
            max = 1000;
        }


        // A trailing dot passes, so partial input like "3." can be typed.
        bool test = Regex.IsMatch(text, regex_String);

        if (test)
        {
            double new_Value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out new_Value))
            {
                // Setting Text re-raises TextChanged; the capped value then matches and is not
                // above max, so the next pass changes nothing.
                if (new_Value > max)
                    entry.Text = max.ToString();
            }
        }
        else
            entry.Text = e.OldTextValue;
    }

}
