using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartDockDeploymentApp.Utils;
using SmartDockShared;
using SmartDockShared.Models;
using System.Net;
using System.Net.Sockets;

namespace SmartDockDeploymentApp.ViewModels
{
    public partial class StartPageViewModel : AuthorizedBaseViewModel
    {
        public bool IPv6Enable => RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable;

        public ICommand LabelTappedCommand { get; }

        [ObservableProperty]
        private string iPv4Title;

        [ObservableProperty]
        private string iPv6Title;

        public ObservableCollection<Custom_IP2> InterfaceIPs { get; set; } = new();

        public ObservableCollection<Custom_IP2> InterfaceIPv4s { get; set; } = new();

        public ObservableCollection<Custom_IP2> InterfaceIPv6s { get; set; } = new();

        private string interfaceString;
        private string cancelString;
        private string warningString;
        private string mQTTCertFailString;
        private string oKString;
        private string mQTTServerErrorString;
        private string restfulAPIFailString;
        private string selectNIString;

        [ObservableProperty]
        private string selectIP;

        [ObservableProperty]
        public float? leavePageOpacity;

        [ObservableProperty]
        public float? leavePageOpacity_Img;

        private List<string> All_IPs = new List<string>();
        public Custom_IP2 selectInterfaceIP { get; set; } = new();
        private bool loadingInterfaces;
        const int LAUNCH_DELAY_MILLIS = 2000;

        private bool pressBtn;

        public StartPageViewModel()
        {
            Load_Interfaces();
            LeavePageOpacity = 1.0f;
            LeavePageOpacity_Img = 1.0f;
            LabelTappedCommand = new Command<Custom_IP2>(OnLabelTapped);
            Language_Initial();
        }

        private DateTime datetime = DateTime.Now;

        public ICommand InterfaceSelectCommand =>
            new Command<Custom_IP2>(item =>
            {
                // Selection is ignored while the list is being rebuilt, because the items may be
                // cleared or replaced mid-loop.
                if (loadingInterfaces) return;
                // Ignores a second selection within 50 ms of the last one, so a repeated tap
                // cannot toggle the selection twice.
                if ((DateTime.Now - datetime).TotalMilliseconds < 50) return;
                datetime = DateTime.Now;
                if (item == null) return;
                if (!InterfaceIPs.Contains(item)) return;

                selectInterfaceIP = item;

                foreach (var ip in InterfaceIPs)
                {
                    if (ReferenceEquals(ip, item))
                    {
                        if (!ip.Selected)
                            ip.Selected = true;
                    }
                    else
                    {
                        if (ip.Selected)
                            ip.Selected = false;
                    }
                }

                // The collections are the same instances, so these notifications make bindings
                // re-read the items' Selected state.
                OnPropertyChanged(nameof(InterfaceIPs));
                OnPropertyChanged(nameof(InterfaceIPv4s));
                OnPropertyChanged(nameof(InterfaceIPv6s));
            });

        private void Load_Interfaces()
        {
            loadingInterfaces = true;
            try
            {
                // The current selection is read before the lists are cleared; if none is selected,
                // the interface saved in the server data is used to restore it.
                var oldIp = InterfaceIPs.FirstOrDefault(item => item.Selected)?.IP;
                // 若舊介面未被選取，且 DB 有值，就使用 DB 去復原
                if (string.IsNullOrEmpty(oldIp))
                {
                    oldIp = RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.NetInterfaceAndIP;
                }
                All_IPs.Clear();
                InterfaceIPs.Clear();
                InterfaceIPv4s.Clear();
                InterfaceIPv6s.Clear();
                // Clearing the selection before the reload prevents a reference to an item that is
                // no longer in the list.
                selectInterfaceIP = new Custom_IP2();
                SelectIP = string.Empty;

                NetworkMonitor.Get_All_IPAddress(out List<string> ipAddresses, out List<IPAddress> ipAddresses2, out List<NetworkInterface> networkInterfaces);
                if (ipAddresses != null && ipAddresses.Count > 0)
                {
                    for (int i = 0; i < ipAddresses.Count; i++)
                    {
                        // The three lists from Get_All_IPAddress are read by the same index, so
                        // they must have equal length and matching order.
                        All_IPs.Add($"{ipAddresses[i]} ({ipAddresses2[i].ToString()})");
                        var item = new Custom_IP2();
                        item.Selected = false;
                        item.IP = $"{ipAddresses[i]} ({ipAddresses2[i].ToString()})";
                        item.IPAddress = ipAddresses2[i];
                        item.InterfaceID = networkInterfaces[i].Id;
                        // Matching is on the whole "name (address)" text, so the selection comes
                        // back only if both the interface name and its address are unchanged.
                        if (item.IP == oldIp) item.Selected = true;
                        InterfaceIPs.Add(item);

                        // The item is in InterfaceIPs whatever its family; it is shown in the IPv6
                        // list only when IPv6 is enabled.
                        if (ipAddresses2[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            InterfaceIPv4s.Add(item);
                        }
                        else if (ipAddresses2[i].AddressFamily == AddressFamily.InterNetworkV6 && RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable)
                        {
                            InterfaceIPv6s.Add(item);
                        }
                    }
                }
                var selectedIP = InterfaceIPs.FirstOrDefault(item => item.Selected);
                if (selectedIP != null)
                {
                    selectInterfaceIP = selectedIP;
                    SelectIP = selectedIP.IP;
                }
            }
            finally
            {
                // Resetting in finally keeps selection working even if reading the interfaces
                // throws.
                loadingInterfaces = false;
            }

            OnPropertyChanged(nameof(InterfaceIPs));
            OnPropertyChanged(nameof(InterfaceIPv4s));
            OnPropertyChanged(nameof(InterfaceIPv6s));
        }

        [RelayCommand]
        private void Refresh()
        {
            Load_Interfaces();
        }

        private void Language_Initial()
        {
            interfaceString = App.LocManager["StartPage_Interface"];
            cancelString = App.LocManager["StartPage_Cancel"];
            warningString = "";
            mQTTCertFailString = App.LocManager["StartPage_MQTTCertFail"];
            oKString = App.LocManager["WelcomPage_OK"];
            mQTTServerErrorString = App.LocManager["StartPage_MQTTServerError"];
            restfulAPIFailString = App.LocManager["StartPage_RestfulAPIFail"];
            selectNIString = App.LocManager["StartPage_SelectNI"];

            IPv4Title = "IPv4 Address";
            IPv6Title = "IPv6 Address";
        }

        public void Dispose()
        { }

        private void OnLabelTapped(Custom_IP2 selectedIP)
        {
        }

        [RelayCommand]
        private async Task SelectIPAsync()
        {
            // The Selected flags on the items, which Check_IP reads, follow the chosen text;
            // cancelling leaves them as they were.
            SelectIP = await Shell.Current.CurrentPage.DisplayActionSheet(interfaceString, cancelString, null, All_IPs.ToArray());
            var picked = InterfaceIPs.FirstOrDefault(ip => ip.IP == SelectIP);
            if (picked != null)
            {
                selectInterfaceIP = picked;
                foreach (var ip in InterfaceIPs)
                    ip.Selected = ReferenceEquals(ip, picked);
            }
        }

        [RelayCommand]
        private async Task GotoMain()
        {
            // Blocks a second run while one is in progress; the flag is cleared on a failed IP
            // check and after navigation.
            if (pressBtn)
            {
                return;
            }
            pressBtn = true;

            try
            {
                // Without a selected interface nothing is saved and the page does not leave.
                if (!await Check_IP())
                {
                    pressBtn = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert("Warning1", ex.Message, "OK"));
            }

            try
            {
                await Save_IP();
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert("Warning2", ex.Message, "OK"));
            }

            try
            {
                // Points every MQTT entry at the chosen server address; an IPv6 address is wrapped
                // in brackets so it can be used as a URI host. A null content list throws here and
                // is reported as Warning3.
                foreach (var item in RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content)
                {
                    string url;
                    if (RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        url = $"[{RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.ToString()}]";
                    }
                    else
                    {
                        url = RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.ToString();
                    }
                    item.uri = url;
                }
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert("Warning3", ex.Message, "OK"));
            }

            // IP range 的值若沒有需求範圍就把暫存清空
            try
            {
                // Must run after Check_IP, because it compares the stored range with the server
                // address set there.
                await Check_IP_Range();
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert("Warning4", ex.Message, "OK"));
            }

            // 开始透明度 fade out 动画
            DateTime datetime = DateTime.Now;
            float _sec = 0.3f;
            int _delay = 20;

            // Fade step per tick: 0.3 s at 20 ms ticks gives 15 ticks, so scale = 1 / 15 ≈ 0.067
            // and opacity runs from 1 to 0 in about 0.3 s.
            float scale = 1.0f / (_sec / (_delay / 1000f));
            for (float i = 1f; i >= 0; i -= scale)
            {
                // Stops the fade once 1.3 s (fade length plus one second) have passed, even if the
                // delays ran long, and forces both layers fully transparent.
                if ((DateTime.Now - datetime).TotalSeconds > _sec + 1.0f)
                {
                    MainThread.BeginInvokeOnMainThread(() => LeavePageOpacity = 0.0f);
                    MainThread.BeginInvokeOnMainThread(() => LeavePageOpacity_Img = 0.0f);

                    break;
                }

                // Opacity runs 0.05 below the loop value, clamped at 0, so the page reaches
                // transparent a step early and never goes negative.
                float newOpacity = Math.Max(0, i - 0.05f);
                MainThread.BeginInvokeOnMainThread(() => LeavePageOpacity = newOpacity);
                MainThread.BeginInvokeOnMainThread(() => LeavePageOpacity_Img = newOpacity);
                await Task.Delay(_delay);
            }

            try
            {
                ViewModels.Device.DevicesViewModel.ReBindingProccess = true;
                MessagingCenter.Send(this, "NavigateToHome");
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.CurrentPage.DisplayAlert("Navigation Error", ex.Message, "OK"));
            }

            // 回到主线程设置 pressBtn 为 false
            MainThread.BeginInvokeOnMainThread(() => pressBtn = false);
        }

        /// <summary>
        /// Order matters: the certificates come first, the REST host uses the first one, and a
        /// broker failure is shown but does not stop the SDK from enabling MQTT.
        /// </summary>
        private async Task Run_RestAPI_and_MQTT()
        {
            // The same PEM certificate is passed as both the first and third argument.
            var certs_array = RestfulAPI_Server.Utils.Certificate_Manager.ConvertPemToCertificates(RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert, RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemPrivateKey, RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert);
            // Without at least one certificate, neither the REST host nor MQTT is started.
            if (certs_array == null || certs_array.Length < 1)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, mQTTCertFailString, oKString);
                return;
            }

            await RestfulAPI_Server.WebAppHost.WebAppHost_Interface.StartAsync(certs_array[0]);

            try
            {
                await MQTTnet.Samples.Server.Server_Simple_Samples.Run_Minimal_Server(certs_array);
            }
            catch (Exception ex)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, mQTTServerErrorString + ex.Message, oKString);
            }

            await SmartDockShared.SmartDockSDK.Instance.EnableMQTTAsync2(RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert, RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemPrivateKey, RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert);

            // The REST failure flag is checked only after everything has started, so this warning
            // comes last.
            if (RestfulAPI_Server.WebAppHost.RestfulAPI_Fail_Flag)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, restfulAPIFailString, oKString);
            }
        }

        private async Task<bool> Check_IP()
        {
            System.Net.IPAddress? ip = null;
            string interfaceID = "";
            foreach (var item in InterfaceIPs)
            {
                if (item.Selected)
                {
                    ip = item.IPAddress;
                    interfaceID = item.InterfaceID;
                    break;
                }
            }

            if (ip == null)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, selectNIString, oKString);
                return false;
            }
            try
            {
                // The server address is set before the SDK copies it, and monitoring starts on the
                // chosen interface's ID.
                RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP = ip;
                SmartDockSDK.Server_IP = RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP;
                NetworkMonitor.NetworkMonitorStart(interfaceID);
                return true;
            }
            catch (Exception ex)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, ex.Message, oKString);
                return false;
            }
        }

        private async Task Save_IP()
        {
            try
            {
                var item = InterfaceIPs.FirstOrDefault(item => item.Selected);

                // 储存 Server Data
                var serverData = RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1;
                // Stores the "name (address)" text that Load_Interfaces matches to restore the
                // selection on the next start.
                serverData.NetInterfaceAndIP = item.IP;

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(serverData, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_Path, json);


                await NetworkFingerprintManager.SampleCurrentAsync(item.InterfaceID, item.IPAddress, "Start page selection");
            }
            catch (Exception ex)
            {
            }
        }

        // IP range 的值若沒有需求範圍就把暫存清空
        private async Task Check_IP_Range()
        {
            try
            {
                // p2p 之前掃描的時候是沒儲存server IP的，所以要檢查重新載入IP Range
                // 1. 检查 LastScanConfig.json（app 歷史掃描）
                // 2. 其次检查 IPRangeData.json（p2p 最後一次使用的 IP range）
                // 3. 若沒有的話就要掃描所有 IP
                string serverDataDir = System.IO.Path.Combine(RestfulAPI_SimDatabase.SimulationDatabase.DB_BaseFolder_Path, "ServerData");
                string ip_range_path = System.IO.Path.Combine(serverDataDir, "IPRangeData.json");
                string config_path = System.IO.Path.Combine(serverDataDir, "LastScanConfig.json");

                // LastScanConfig.json takes priority over IPRangeData.json; if neither exists,
                // Custom_IPs keeps whatever value it already held.
                if(File.Exists(config_path))
                {
                    SmartDockSDK.Custom_IPs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Custom_IP>>(File.ReadAllText(config_path));
                }
                else if (File.Exists(ip_range_path))
                {
                    SmartDockSDK.Custom_IPs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Custom_IP>>(File.ReadAllText(ip_range_path));
                }

                if (SmartDockSDK.Custom_IPs != null && SmartDockSDK.Custom_IPs.Count > 0)
                {
                    // 檢查 ip 範圍是否正確
                    if (RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // 檢查儲存的 IP 範圍是否與選擇的 IP 範圍相同
                        SplitIPValuetoString(RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.ToString(), out string ex_ip1, out string ex_ip2, out string ex_ip3, out string ex_ip4);
                        if (SmartDockSDK.Custom_IPs[0].NetworkIdentifier.ToString() != ex_ip1
                        || SmartDockSDK.Custom_IPs[0].NetworkPrefix.ToString() != ex_ip2)
                        {
                            SmartDockSDK.Custom_IPs = new();
                        }
                    }
                }
                else
                {
                    // A null or empty range becomes an empty list, so after this method Custom_IPs
                    // is not null unless an exception was caught.
                    SmartDockSDK.Custom_IPs = new();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Returns four empty strings unless the text splits on dots into exactly four parts; the
        /// parts are not checked to be numbers.
        /// </summary>
        public void SplitIPValuetoString(string ipAddress, out string iP1, out string iP2, out string iP3, out string iP4)
        {
            iP1 = "";
            iP2 = "";
            iP3 = "";
            iP4 = "";

            if (string.IsNullOrWhiteSpace(ipAddress))
                return;

            // IPv4 格式（xxx.xxx.xxx.xxx）
            if (ipAddress.Contains('.'))
            {
                var octets = ipAddress.Split('.');
                if (octets.Length == 4)
                {
                    iP1 = octets[0];
                    iP2 = octets[1];
                    iP3 = octets[2];
                    iP4 = octets[3];
                }
            }
        }
    }
}
