using CommunityToolkit.Maui.Views;
using RestfulAPI_Server.Web;
using System.Text.RegularExpressions;

namespace SmartDockDeploymentApp.Pages.Device;

public partial class IPSelectPage : Popup
{
    List<Button> buttons = new List<Button>();
    /// <summary>
    /// An empty value means nothing has been picked yet. NextButtonClicked checks this.
    /// </summary>
    string selectedIP = "";
    public IPSelectPage()
    {
        InitializeComponent();
        
        // The two lists are parallel: entry i of the names belongs to address i, and AddButtons
        // relies on that pairing.
        Get_All_IPAddress(out List<string> netInterfaces, out List<System.Net.IPAddress> addresses);
        AddButtons(netInterfaces, addresses);

        // These states give Next its own normal, hover and pressed colors. They replace the plain
        // colors set in the markup.
        VisualStateManager.SetVisualStateGroups(Btn_Next, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState
                    {
                        Name = "Normal",
                        Setters = { new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromArgb("#F8F8F8") },
                                    new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#4A4A4A") }
                        }
                    },
                    new VisualState
                    {
                        Name = "PointerOver",
                        Setters = {
                                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromArgb("#E3E8EF") },
                                    new Setter { Property = Button.TextColorProperty, Value = Color.FromArgb("#333333") }
                        }
                    },
                    new VisualState
                    {
                        Name = "Pressed",
                        Setters = {
                                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromArgb("#A8A8A8") },
                                    new Setter { Property = Button.TextColorProperty, Value = Colors.White}
                        }
                    }
                }
            }
        });
    }

    private void Get_All_IPAddress(out List<string> netInterfaces, out List<System.Net.IPAddress> addresses)
    {
        System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

        netInterfaces = new List<string>();
        addresses = new List<System.Net.IPAddress>();
        foreach (var ni in interfaces)
        {
            if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            {
                string description = ni.Description.ToLower();
                // Adapters whose description mentions virtual, VMware or Hyper-V are skipped.
                // ToLower makes the match ignore case.
                if(description.Contains("virtual") || description.Contains("vmware") || description.Contains("hyper-v"))
                {
                    continue;
                }

                // One interface can add several entries, one for each IPv4 address it holds. Only
                // wireless and Ethernet adapters count.
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                        {
                            addresses.Add(ua.Address);
                            netInterfaces.Add(ni.Name);
                        }
                        else if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                        {
                            addresses.Add(ua.Address);
                            netInterfaces.Add(ni.Name);
                        }
                    }
                }
            }
        }
    }
    private void AddButtons(List<string> netInterfaces, List<System.Net.IPAddress> addresses)
    {
        try
        {
            // If no address qualified, no buttons are added and Next only shows the warning.
            for (int i = 0; i < addresses.Count; i++)
            {
                // Pads the index to three digits, so index 7 gives "Btn_007".
                string buttonNameStr = string.Format("Btn_{0:D3}", i);

                Button _button = new Button
                {
                    AutomationId = buttonNameStr,
                    Text = netInterfaces[i] + " (" + addresses[i].ToString() + ")",
                    WidthRequest = 550,
                    HeightRequest = 50,
                    BackgroundColor = Colors.White,
                    TextColor = Colors.Black,
                    FontSize = 16,
                    CornerRadius = 10,
                    BorderWidth = 0,
                    FontFamily = "Segoe UI"
                };
                Set_Button_Color_Event(_button, Colors.White, Colors.LightGray);
                _button.Clicked += Interface_Clicked;

                this.VerticalStackLayout1.Children.Add(_button);
            }
        }
        catch
        {

        }
    }
    private void Set_Button_Color_Event(Button btn, Color normal, Color pointerOver)
    {
        VisualStateManager.SetVisualStateGroups(btn, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState
                    {
                        Name = "Normal",
                        Setters = { new Setter { Property = Button.BackgroundColorProperty, Value = normal} }
                    },
                    new VisualState
                    {
                        Name = "PointerOver",
                        Setters = {
                                    new Setter { Property = Button.BackgroundColorProperty, Value = pointerOver }
                        }
                    }
                }
            }
        });
    }

    private void Interface_Clicked(object? sender, EventArgs e)
    {
        try
        {
            foreach (var child in this.VerticalStackLayout1.Children)
            {
                if (child is Button button)
                {
                    // If the clicked button is the one, change background color
                    if (sender == button)
                    {
                        // This stores the full button text, name and address together, even if the
                        // address can't be extracted below.
                        SmartDockShared.SmartDockSDK.Server_Interface = button.Text;
                        var match = Regex.Match(button.Text, @"\(([^)]+)\)");
                        if (match.Success)
                        {
                            selectedIP = match.Groups[1].Value;

                            // 방법1: VisualState 비우기 (가장 확실)
                            var emptyStateGroups = new VisualStateGroupList();
                            // The Normal and PointerOver states would otherwise overwrite the
                            // selection colors as the pointer moves, so they are removed while the
                            // button is selected.
                            VisualStateManager.SetVisualStateGroups(button, emptyStateGroups);

                            // 즉시 원하는 색상으로 변경
                            button.BackgroundColor = Color.FromArgb("#A8A8A8");
                            button.TextColor = Colors.White;
                        }
                    }
                    else
                    {
                        // If the other buttons were selected, returns it to original color
                        Set_Button_Color_Event(button, Colors.White, Colors.LightGray);
                        // Resets the colors directly, since a removed state group leaves the
                        // selection colors in place.
                        button.BackgroundColor = Colors.White;
                        button.TextColor = Colors.Black;
                    }
                }
            }
        }
        catch
        {
        }
    }

    private void NextButtonClicked(object sender, EventArgs e)
    {
        // This is empty until a button with an address in parentheses has been clicked.
        if(string.IsNullOrEmpty(selectedIP))
        {
            Shell.Current.CurrentPage.DisplayAlert("Warning", "Please select a network interface.", "OK");
            return;
        }

        try
        {
            // Parse throws on text that is not an IP address. The popup then stays open and the
            // server address is left unchanged.
            RestfulAPI_ServerIP.ServerIP = System.Net.IPAddress.Parse(selectedIP);
        }
        catch(Exception ex)
        {
            Shell.Current.CurrentPage.DisplayAlert("Warning", ex.Message, "OK");
            return;
        }
        
        // The popup closes only after the server address has been stored.
        this.Close();
    }
}
