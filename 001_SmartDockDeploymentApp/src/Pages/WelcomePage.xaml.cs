using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using RestfulAPI_Server.Utils;
using RestfulAPI_SimDatabase;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static RestfulAPI_SimDatabase.SimulationDatabase;
using static SmartDockDeploymentApp.Pages.Device.RebindNoticePopPage;
namespace SmartDockDeploymentApp.Pages;

public partial class WelcomePage : ContentPage
{
    string errorString;
    string anotherAPPisRunningString;
    string noPublicKeyString;
    string noSystemConfigString;
    string nonetworkconnection;
    string noMACAddress;
    string oKString;
    string licenceKeyFailString;
    string aPPPinFailString;
    bool pressBtn = false;
    public WelcomePage()
    {
        InitializeComponent();
        Language_Initial();
        // Captured here so the server sample can post work back to the context the page was
        // created on.
        Server_Simple_Samples._mainThreadContext = SynchronizationContext.Current;
    }
    void Language_Initial() //更新語系
    {
        btn_WelcomPageStart.Text = App.LocManager["WelcomPage_Start"];

        errorString = App.LocManager["WelcomPage_Error"];
        anotherAPPisRunningString = App.LocManager["WelcomPage_AnotherAPPisRunning"];
        noPublicKeyString = App.LocManager["WelcomPage_NoPublicKey"];
        noSystemConfigString = App.LocManager["WelcomPage_NoSystemConfig"];
        oKString = App.LocManager["WelcomPage_OK"];
        nonetworkconnection = App.LocManager["WelcomPage_Nonetworkconnection"];
        noMACAddress = App.LocManager["WelcomPage_NoMACAddress"];

        licenceKeyFailString = App.LocManager["LicenceKeyFail"];
        aPPPinFailString = App.LocManager["PinEntryPage_APPPinFail"];
    }
    private async void OnPageLoaded(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(
                async () =>
                {
                    try
                    {
                        if (SimulationDatabase.AnotherAPPisRunning == true)
                        {
                            App.StartupLog("Exit: AnotherAPPisRunning.");
                            Environment.Exit(0);
                        }
                        if (SimulationDatabase.BrandInitialSuccess == false) //loadding Brand任務
                        {
                            App.StartupLog("Exit: BrandInitialSuccess is false.");
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, "Brand initial fail. " + BrandManagerNS.BrandManager.AppInfoCurrentName + ", " + BrandManagerNS.BrandManager.AssemblyDescriptionString, oKString);
                            Environment.Exit(0);
                        }

                        // Wait for startup to finish (with timeout)
                        var completed = await Task.WhenAny(App.StartupTask, Task.Delay(60000));
                        // The 60 s delay only bounds the wait; the startup task is not cancelled,
                        // and the app exits if the delay finishes first.
                        if (completed != App.StartupTask)
                        {
                            App.StartupLog("Exit: startup initialize timeout.");
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, "Initialization timeout.", oKString);
                            Environment.Exit(0);
                        }
                        // StartupError is read only after the startup task has finished, so it
                        // holds the final result.
                        if (!string.IsNullOrEmpty(App.StartupError))
                        {
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, App.StartupError, oKString);
                            Environment.Exit(0);
                        }

                        if (SimulationDatabase.Has_PublicKey_of_License_File == false)
                        {
                            App.StartupLog("Exit: Has_PublicKey_of_License_File is false.");
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, noPublicKeyString, oKString);
                            Environment.Exit(0);
                        }

                        if (BrandManagerNS.BrandManager.InitialSystemConfig() == false)
                        {
                            App.StartupLog("Exit: InitialSystemConfig is false.");
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, noSystemConfigString, oKString);
                            Environment.Exit(0);
                        }

                        if (Wording_Initial() == false)
                        {
                            App.StartupLog("Exit: Wording_Initial is false.");
                            await Shell.Current.CurrentPage.DisplayAlert(errorString, "Welcom Page Wording Error.", oKString);
                            Environment.Exit(0);
                        }
                        // Runs after the wording, brand and config checks have passed; the licence
                        // is read last.
                        await Image_Initial();
                        await LicenseKey_Process();
                    }
                    catch (Exception ex)
                    {
                        App.StartupLog("WelcomePage OnPageLoaded failed. " + ex);
                        // The alert is wrapped so the exit still happens even if showing it
                        // throws.
                        try { await Shell.Current.CurrentPage.DisplayAlert(errorString, "Welcome page error. " + ex.Message, oKString); } catch { }
                        Environment.Exit(0);
                    }

                });

    }
    bool Wording_Initial()
    {
        try
        {
            UserInterfaceFunction.WelcomPageWording1 = new WelcomPageWording();
            UserInterfaceFunction.WelcomPageWording1 = JsonConvert.DeserializeObject<WelcomPageWording>(BrandManagerNS.BrandManager.Get_WelcomPageWording());

            Wording_1.TextColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            btn_WelcomPageStart.BackgroundColor = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            BrandManagerNS.BrandManager.Get_btn_WelcomPageStart_Param(out int _CornerRadius, out int _FontSize, out int _WidthRequest, out int _HeightRequest, out Thickness margin);
            btn_WelcomPageStart.CornerRadius = _CornerRadius;
            btn_WelcomPageStart.FontSize = _FontSize;
            btn_WelcomPageStart.WidthRequest = _WidthRequest;
            btn_WelcomPageStart.HeightRequest = _HeightRequest;
            btn_WelcomPageStart.Margin = margin;

            // Needs at least two grid columns; a missing one throws and makes this method return
            // false.
            WelcomGrid.ColumnDefinitions[1].Width = new GridLength(UserInterfaceFunction.WelcomPageWording1.WelcomGridColumnDefinitions_1);
            Img_Logo_White.VerticalOptions = UserInterfaceFunction.ParseLayoutOptions(UserInterfaceFunction.WelcomPageWording1.Img_Logo_White_VerticalOptions);
            BrandManagerNS.BrandManager.Get_Img_WhiteLogo_HorizontalOptions(out LayoutOptions _HorizontalOptions, out Thickness margin1);
            Img_Logo_White.HorizontalOptions = _HorizontalOptions;
            Img_Logo_White.Margin = margin1;

            HeaderTitle.Text = UserInterfaceFunction.WelcomPageWording1.HeaderTitle;
            Wording_1.Text = UserInterfaceFunction.WelcomPageWording1.Wording_1;
            Wording_2.Text = UserInterfaceFunction.WelcomPageWording1.Wording_2;
            Wording_3.Text = UserInterfaceFunction.WelcomPageWording1.Wording_3;

            try
            {
                var version = typeof(WelcomePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "Unknown";
                // Keeps only the part before '+', so "1.2.3+abc" shows as "V1.2.3"; a missing
                // attribute shows "VUnknown".
                _version.Text = $"V{version.Split('+')[0]}";
            }
            catch
            {
                _version.Text = "";
            }
        }
        catch
        {
            return false;
        }
        if (UserInterfaceFunction.WelcomPageWording1 == null) UserInterfaceFunction.WelcomPageWording1 = new WelcomPageWording();
        return true;
    }
    Task Image_Initial()
    {
        Img_Logo_White.Source = ImageofUIHandler.GetImagePath(BrandManagerNS.BrandManager.Get_Img_Logo_White_Source());
        BrandManagerNS.BrandManager.Get_Img_Logo_App_Visable(out bool visable, out bool visable2);
        Img_Logo_App.IsVisible = visable;
        Img_Logo_App2.IsVisible = visable2;
        // The hidden second logo is shrunk to height 1 with no margin so it takes almost no space
        // in the layout.
        if (!visable2)
        {
            Img_Logo_App2.HeightRequest = 1;
            Img_Logo_App2.Margin = new Thickness(0, 0);
        }
        Img_Logo_App.Margin = BrandManagerNS.BrandManager.Get_Img_Logo_App_Margin();
        return Task.CompletedTask;
    }

    async Task Get_All_MAC_Address()
    {
        // The list is rebuilt on every call, so the previous results never carry over.
        SimulationDatabase.MacAddresses = new List<string>();

        // 2. 遍歷所有網路介面
        foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // 篩選：只取「啟用中」且「非虛擬」的網卡（避免選到 VPN、虛擬機 Adapter）
            if (netInterface.OperationalStatus == OperationalStatus.Up)
            {
                // 取得 MAC 並格式化
                string macAddress = netInterface.GetPhysicalAddress().ToString();

                // Interfaces without a physical address give an empty string and are skipped.
                if (!string.IsNullOrEmpty(macAddress))
                {
                    // 2. 進階：過濾虛擬網卡 (Virtual / VMware / Hyper-V)
                    // 真實網卡通常是 Ethernet 或 Wireless80211
                    // 如果您需要進一步過濾掉 VPN，可以檢查 Description
                    string desc = netInterface.Description.ToLower();
                    // Description is lowered first, so the match is case-insensitive.
                    if (!desc.Contains("virtual") && !desc.Contains("vmware") && !desc.Contains("hyper-v"))
                    {
                        SimulationDatabase.MacAddresses.Add(macAddress);
                    }
                }
            }
        }
        // With no usable adapter the app cannot go on, so it alerts and exits.
        if (SimulationDatabase.MacAddresses.Count == 0)
        {
            await Shell.Current.CurrentPage.DisplayAlert(nonetworkconnection, noMACAddress, oKString); ;
            Environment.Exit(0);
        }
    }
    async Task LicenseKey_Process()
    {
        try
        {
            // A first run creates and stores a fresh ID and skips the licence file, because no
            // licence can match an ID made just now.
            if (!Path.Exists(SimulationDatabase.ComputerIDPath))
            {
                Device_Capacity = DeviceModelHelper.Minimun_Device_Capacity;
                SimulationDatabase.ComputerID = Guid.NewGuid().ToString();
                var ComputerIDTemp = Convert.ToBase64String(AES_ECB_Manager.Encrypt(SimulationDatabase.ComputerID, Public_Key_Pem_For_License));
                System.IO.File.WriteAllText(SimulationDatabase.ComputerIDPath, ComputerIDTemp);
                return;
            }
            else
            {
                try
                {
                    SimulationDatabase.ComputerID = AES_ECB_Manager.Decrypt(Convert.FromBase64String(System.IO.File.ReadAllText(SimulationDatabase.ComputerIDPath)), Public_Key_Pem_For_License);
                }
                catch
                {
                    // An unreadable ID file is replaced by a new ID, so any licence file issued
                    // for the old ID stops matching.
                    Device_Capacity = DeviceModelHelper.Minimun_Device_Capacity;
                    SimulationDatabase.ComputerID = Guid.NewGuid().ToString();
                    var ComputerIDTemp = Convert.ToBase64String(AES_ECB_Manager.Encrypt(SimulationDatabase.ComputerID, Public_Key_Pem_For_License));
                    System.IO.File.WriteAllText(SimulationDatabase.ComputerIDPath, ComputerIDTemp);
                    return;
                }
            }

            //沒License Key 檔案
            if (!Path.Exists(SimulationDatabase.LicenseKeyPath))
            {
                Device_Capacity = DeviceModelHelper.Minimun_Device_Capacity;
                return;
            }

            DockNaviKeyClass temp = JsonConvert.DeserializeObject<DockNaviKeyClass>(RSA_Manager.RSADecryptWithPublicKey(System.IO.File.ReadAllText(SimulationDatabase.LicenseKeyPath), Public_Key_Pem_For_License));

            // A licence counts only for the ID it was issued to; a mismatch or an empty ID falls
            // back to the minimum capacity.
            if (temp.ComputerID != SimulationDatabase.ComputerID || string.IsNullOrEmpty(SimulationDatabase.ComputerID))
            {
                Device_Capacity = DeviceModelHelper.Minimun_Device_Capacity;
                return;
            }

            Device_Capacity = temp.deviceCapacity;
        }
        catch (Exception e)
        {
            Device_Capacity = DeviceModelHelper.Minimun_Device_Capacity;
            await Shell.Current.CurrentPage.DisplayAlert(errorString, licenceKeyFailString + e.Message, oKString);
        }
        finally
        {
            // Runs in finally, so it overrides every path above, including the early returns and
            // the error path.
            if (DeviceModelHelper.UnlockedLimit == true)//特別案例 我們認可要解除
            {
                Device_Capacity = Maximun_Device_Capacity;
            }
        }
    }
    public async void OnStartButtonClicked(object sender, EventArgs e)
    {
        // Clicks are ignored while the fade runs; the flag is cleared once the fade ends.
        if (pressBtn == true) return;
        pressBtn = true;


        //檢查PinCheck
        var result = await PinCheck.PinCheckProcess();
        // A null message ends the app without an alert; a false result shows the message before
        // exiting.
        if (result.Item2 == null) Environment.Exit(0);
        if (result.Item1 == false)
        {
            await Shell.Current.CurrentPage.DisplayAlert(errorString, aPPPinFailString + result.Item2, oKString);
            Environment.Exit(0);
        }
        // An empty or whitespace PIN code clears the stored code and disables the check.
        if (PinCheck.PinCheck1 != null && !string.IsNullOrWhiteSpace(PinCheck.PinCheck1.PinCode))
        {
            PingCheck_PingCode = PinCheck.PinCheck1.PinCode;
            PingCheck_Enable = PinCheck.PinCheck1.Enable;
        }
        else
        {
            PingCheck_PingCode = "";
            PingCheck_Enable = false;
        }

        //指示器銷毀
        var startTime = DateTime.Now;
        float _sec = 0.3f;
        int _delay = 20;
        // With a 0.3 s fade and 20 ms ticks this is 1 / (0.3 / 0.02) = 1/15 ≈ 0.067, so the loop
        // takes about 15 steps from 1 down to 0, roughly 0.3 s in all.
        var scale = 1 / (_sec / (_delay / 1000.0f));
        for (var i = 1f; i >= 0f; i -= scale) // from 1 to 0
        {
            // If the frames run late, stop after 1.3 s (fade length plus one second) and force the
            // grid fully hidden.
            if ((DateTime.Now - startTime).TotalSeconds > _sec + 1.0f)
            {
                MainThread.BeginInvokeOnMainThread(
                        () =>
                        {
                            WelcomGrid.Opacity = 0;
                        });
                break;
            }

            // Offset by 0.05 so the first frame is already 0.95, and clamped so the last step
            // never sets a negative opacity.
            var val = Math.Max(0, i - 0.05f);

            // have to set value on UI thread since this is animation
            MainThread.BeginInvokeOnMainThread(
                    () =>
                    {
                        WelcomGrid.Opacity = val;
                    });

            await Task.Delay(_delay);
        }
        pressBtn = false;

        //cache MAC Address
        await Get_All_MAC_Address();

        //清長線程的無效Device
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Awaited before navigation so StartPage opens with every device already set offline
            // and unselected.
            return SmartDockSDK.Instance.DockNaviSite.SetAllOfflineandUnselectedAsync();
        });

        //跳頁面
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            return NavigateWithRecovery.NavigateWithRecoveryAsync("//StartPage", "StartPage");
        });
    }
}
