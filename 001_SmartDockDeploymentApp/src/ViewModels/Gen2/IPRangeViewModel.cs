using SmartDockDeploymentApp.BrandManagerNS;
using SmartDockDeploymentApp.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using RestfulAPI_Server.Web;
using RestfulAPI_SimDatabase;
using SmartDockShared;
using SmartDockShared.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Controls;
using System.ComponentModel.Design;
using static SmartDockDeploymentApp.Utils.UserInterfaceFunction;
using System.Windows.Input;
using System.Collections.Concurrent;

namespace SmartDockDeploymentApp.ViewModels.Gen2;

public partial class IPRangeViewModel : AuthorizedBaseViewModel
{
    /// <summary>
    /// Last item passed to the delete command.
    /// </summary>
    public Custom_IP selectCustomIP { get; set; }
    
    [ObservableProperty]
    private string? defaultIP;

    [ObservableProperty]
    private string? customIP;

    [ObservableProperty]
    private string? iP_2;

    [ObservableProperty]
    private string? iP_3;

    [ObservableProperty]
    private string? iP_4_1;

    [ObservableProperty]
    private string? iP_4_2;

    [ObservableProperty]
    private bool? defaultIPSelect;

    [ObservableProperty]
    private bool? customSelect;

    /// <summary>
    /// Entries added on this page. Multicast entries are never kept here.
    /// </summary>
    public ObservableCollection<Custom_IP> CustomIPs { get; set; } = new();

    /// <summary>
    /// Built by Loading from the server address. NextStage copies it when the default is selected.
    /// </summary>
    private Custom_IP? Default_IP { get; set; }

    #region Cache

    /// <summary>
    /// defaultString
    /// </summary>
    private string defaultString;

    /// <summary>
    /// cunstomString
    /// </summary>
    private string cunstomString;

    /// <summary>
    /// warningString
    /// </summary>
    private string warningString;

    /// <summary>
    /// okString
    /// </summary>
    private string okString;

    /// <summary>
    /// cantEmptyString
    /// </summary>
    private string cantEmptyString;

    /// <summary>
    /// cantNullString
    /// </summary>
    private string cantNullString;

    /// <summary>
    /// sortFailString
    /// </summary>
    private string sortFailString;

    /// <summary>
    /// overlapIPString
    /// </summary>
    private string overlapIPString;

    /// <summary>
    /// andString
    /// </summary>
    private string andString;

    /// <summary>
    /// exceptiontString
    /// </summary>
    private string exceptiontString;

    /// <summary>
    /// Navigation error
    /// </summary>
    private string navigationErrorString;

    /// <summary>
    /// selectCustIPString
    /// </summary>
    private string selectCustIPString;

    /// <summary>
    /// nullorEmptyIPString
    /// </summary>
    private string nullorEmptyIPString;

    /// <summary>
    /// invalidIPString
    /// </summary>
    private string invalidIPString;

    /// <summary>
    /// IP address family: IPv4 vs IPv6
    /// </summary>
    [ObservableProperty]
    private bool isIPv4;

    [ObservableProperty]
    private bool isIPv6;

    /// <summary>
    /// IPv6 base address (scan start point)
    /// </summary>
    [ObservableProperty]
    private string? iPv6StartAddress;

    /// <summary>
    /// IPv6 "all node" multicast mode
    /// </summary>
    [ObservableProperty]
    private bool iPv6MulticastSelect;

    /// <summary>
    /// IPv6 DHCPv6 custom range mode
    /// </summary>
    [ObservableProperty]
    private bool iPv6CustomRangeSelect;

    /// <summary>
    /// IPv6 DHCPv6 range start
    /// </summary>
    [ObservableProperty]
    private string iPv6Range_1 = "1";

    /// <summary>
    /// IPv6 DHCPv6 range end
    /// </summary>
    [ObservableProperty]
    private string iPv6Range_2 = "1";


    /// <summary>
    /// IPv6: Prefix length (e.g. 64, 48, 128)
    /// </summary>
    [ObservableProperty]
    private string iPv6PrefixLengthString = "64";

    /// <summary>
    /// IPv6: Display prefix (e.g. 2001:db8::)
    /// </summary>
    [ObservableProperty]
    private string? iPv6PrefixDisplay;

    /// <summary>
    /// Number of addresses to scan from IPv6StartAddress. Must parse as a whole number of at least
    /// 1.
    /// </summary>
    [ObservableProperty]
    private string iPv6ScanQuantity = "1";

    /// <summary>
    /// IPv6 Multicast Scan Limit (1~254)
    /// </summary>
    [ObservableProperty]
    private string iPv6MulticastLimit = "254";

    /// <summary>
    /// Called when IPv6PrefixLengthString changes
    /// </summary>
    partial void OnIPv6PrefixLengthStringChanged(string value)
    {
        // Passes false so that editing the prefix length does not reset the host range the user
        // typed. Loading passes true.
        UpdateIPv6PrefixDisplay(false);
    }

    /// <summary>
    /// Expand IPv6 address to full format (remove ::)
    /// </summary>
    private string ExpandIPv6Address(string ipv6)
    {
        // Drops a zone index such as "%12" so it is not read as part of the last group.
        ipv6 = ipv6.Contains("%") ? ipv6.Substring(0, ipv6.IndexOf("%")) : ipv6;
        
        string[] parts = ipv6.Split(':');
        string[] result = new string[8];
        
        int doubleColonIndex = -1;
        for (int i = 0; i < parts.Length; i++)
        {
            // An empty part that is neither first nor last marks where "::" sat. Only the first
            // such part is taken.
            if (parts[i] == "" && i != 0 && i != parts.Length - 1)
            {
                doubleColonIndex = i;
                break;
            }
        }
        
        if (doubleColonIndex != -1)
        {
            // Number of zero groups that "::" stands for. Splitting "2001:db8::1" gives four
            // parts, one of them the empty gap, so fillCount = 8 - 3 = 5 and the result is 2001,
            // db8, five "0000" groups, then 1. Groups copied around the gap keep the width they
            // were typed with; only the branch without a gap pads to four digits.
            int fillCount = 8 - (parts.Length - 1) + (parts[parts.Length - 1] == "" ? 1 : 0);
            
            for (int i = 0; i < 8; i++)
            {
                if (i < doubleColonIndex)
                {
                    result[i] = parts[i];
                }
                else if (i < doubleColonIndex + fillCount)
                {
                    result[i] = "0000";
                }
                else
                {
                    result[i] = parts[i - fillCount + 1];
                }
            }
        }
        else
        {
            for (int i = 0; i < 8 && i < parts.Length; i++)
            {
                result[i] = parts[i].PadLeft(4, '0');
            }
        }
        
        return string.Join(":", result);
    }

    /// <summary>
    /// Update prefix display format
    /// </summary>
    private void UpdateIPv6PrefixDisplay(bool updateRangeValues = true)
    {
        if (string.IsNullOrEmpty(IPv6PrefixLengthString))
        {
            // An empty prefix length clears the display, so AddCustIPv6RangeAsync refuses to add
            // until a length is entered.
            IPv6PrefixDisplay = "";
            if (updateRangeValues)
            {
                IPv6Range_1 = "1";
                IPv6Range_2 = "254";
            }
            return;
        }

        // Valid lengths are 1 to 128. Zero, negative or non-numeric text shows "Invalid Length".
        if (int.TryParse(IPv6PrefixLengthString, out int prefixLength) && 
            prefixLength > 0 && prefixLength <= 128)
        {
            // Runs only when the server address is IPv6. Otherwise IPv6PrefixDisplay keeps its
            // previous value.
            if (RestfulAPI_ServerIP.ServerIP.AddressFamily == AddressFamily.InterNetworkV6)
            {
                try
                {
                    byte[] bytes = RestfulAPI_ServerIP.ServerIP.GetAddressBytes();
                    int bytesToMask = prefixLength / 8;
                    int bitsInLastByte = prefixLength % 8;
                    
                    for (int i = 0; i < 16; i++)
                    {
                        if (i >= bytesToMask)
                        {
                            if (i == bytesToMask && bitsInLastByte > 0)
                            {
                                // Keeps only the top bitsInLastByte bits of the byte the prefix
                                // ends in. For a prefix of 60: bytesToMask = 7, bitsInLastByte =
                                // 4, the mask is (0xFF << 4) & 0xFF = 0xF0, and bytes 8 to 15 are
                                // zeroed.
                                int mask = (0xFF << (8 - bitsInLastByte)) & 0xFF;
                                bytes[i] = (byte)(bytes[i] & mask);
                            }
                            else
                            {
                                bytes[i] = 0;
                            }
                        }
                    }
                    
                    IPAddress networkAddress = new IPAddress(bytes);
                    string networkIPv6 = networkAddress.ToString();
                    
                    string expandedIPv6 = ExpandIPv6Address(networkIPv6);
                    
                    // One group is shown as fixed per whole 16 prefix bits. A prefix of 64 fixes
                    // four groups and leaves four editable. A prefix of 60 fixes only three, so
                    // the partly masked fourth group lands in the editable part.
                    int groupsToShow = prefixLength / 16;
                    
                    string[] allParts = expandedIPv6.Split(':');
                    
                    string displayPart = string.Join(":", allParts.Take(groupsToShow));
                    string editablePart = string.Join(":", allParts.Skip(groupsToShow));
                    
                    // "|" separates the fixed part from the editable part. AddCustIPv6RangeAsync
                    // stores this whole string, "|" included, as IPv6Prefix and in the entry
                    // label.
                    IPv6PrefixDisplay = displayPart + "|" + editablePart;
                    
                    if (updateRangeValues)
                    {
                        IPv6Range_1 = "1";
                        IPv6Range_2 = "254";
                    }
                }
                catch
                {
                    IPv6PrefixDisplay = "Invalid IPv6";
                    if (updateRangeValues)
                    {
                        IPv6Range_1 = "1";
                        IPv6Range_2 = "254";
                    }
                }
            }
        }
        else
        {
            IPv6PrefixDisplay = "Invalid Length";
            if (updateRangeValues)
            {
                IPv6Range_1 = "1";
                IPv6Range_2 = "254";
            }
        }
    }
    /// <summary>
    /// Language Initial
    /// </summary>
    private void Language_Initial()
    {
        defaultString = App.LocManager["IPRangePage_Default"];
        cunstomString = App.LocManager["IPRangePage_Cunstom"];
        // Used as the title of every warning alert and left empty.
        warningString = "";
        okString = App.LocManager["WelcomPage_OK"];
        cantEmptyString = App.LocManager["IPRangePage_CantEmpty"];
        cantNullString = App.LocManager["IPRangePage_CantNull"];
        sortFailString = App.LocManager["IPRangePage_SortFail"];
        overlapIPString = App.LocManager["IPRangePage_OverlapIP"];
        andString = App.LocManager["IPRangePage_And"];
        exceptiontString = App.LocManager["IPRangePage_Exceptiont"];
        navigationErrorString = App.LocManager["DevicePage_NavigationError"];
        selectCustIPString = App.LocManager["IPRangePage_SelectCustIP"];
        nullorEmptyIPString = App.LocManager["IPRangePage_NullorEmptyIP"];
        invalidIPString = App.LocManager["IPRangePage_InvalidIP"];
    }

    #endregion

    /// <summary>
    /// page opacity used for the leave animation
    /// </summary>
    [ObservableProperty]
    private float? leavePageOpacity;

    /// <summary>
    /// button color
    /// </summary>
    [ObservableProperty]
    private Color btn_Color;

    /// <summary>
    /// add button image
    /// </summary>
    [ObservableProperty]
    private string? btn_Add;

    /// <summary>
    /// left side background image
    /// </summary>
    [ObservableProperty]
    private string? leftSideImg;

    /// <summary>
    /// pressBtn
    /// </summary>
    private bool pressBtn = false;

    /// <summary>
    /// left side background image setup
    /// </summary>
    public IPRangeViewModel()
    {
        Btn_Add = ImageofUIHandler.GetImagePath("img_addb.png");
        LeftSideImg = BrandManager.Get_LeftSideBackImg();
        Btn_Color = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
        DefaultIPSelectCommand = new Command(DefaultIPSCheckBoxTapped);
        CustIPSelectCommand = new Command(CustIPSCheckBoxTapped);
        LabelDefaultIPSelectCommand = new Command(DefaultIPSelectLabelTapped);
        LabelCustIPSelectCommand = new Command(CustIPSelectLabelTapped);
        IPv6CustomRangeSelectCommand = new Command(IPv6CustomRangeSelectTapped);
        LabelIPv6CustomRangeSelectCommand = new Command(LabelIPv6CustomRangeSelectTapped);
        MulticastSelectCommand = new Command(MulticastCheckBoxTapped);
        LabelMulticastSelectCommand = new Command(MulticastLabelTapped);

        // Must run before Loading, which builds labels from these strings.
        Language_Initial();
    }
    /// <summary>
    /// Loading Default & Cunstom IP Rang for IP range setting.
    /// </summary>

    public void Loading()
    {
        // Undoes the fade-out left by NextStage.
        LeavePageOpacity = 1;
        // Cleared first so that each visit reloads the list instead of adding to it.
        CustomIPs.Clear();
        
        if (RestfulAPI_ServerIP.ServerIP.AddressFamily == AddressFamily.InterNetworkV6)
        {
            IsIPv4 = false;
            IsIPv6 = true;
            
            string ipv6Address = RestfulAPI_ServerIP.ServerIP.ToString();
            
            IPv6StartAddress = ipv6Address;
            // Writes the backing field, so no change notification is raised for this value. The
            // same applies at the other direct field writes in this method.
            iPv6ScanQuantity = "1";
            
            // The default IPv6 choice scans only the server's own address, with a count of 1.
            DefaultIP = defaultString + " " + ipv6Address;
            Default_IP = new Custom_IP
            {
                IP = DefaultIP,
                IsIPv6 = true,
                IPv6Base = ipv6Address,
                IPv6Count = 1
            };
            
            UpdateIPv6PrefixDisplay(true);
        }
        else
        {
            IsIPv4 = true;
            IsIPv6 = false;
            
            string ipv4Address = GetFirstThreeOctets(RestfulAPI_ServerIP.ServerIP.ToString());
            DefaultIP = defaultString + ipv4Address + "1~254";

            string fistOctet = GetFirstOneOctet(RestfulAPI_ServerIP.ServerIP.ToString());
            // Only octets two to four are editable. The first is always the server's.
            CustomIP = cunstomString + fistOctet;
            GetFirstThreeOctets(RestfulAPI_ServerIP.ServerIP.ToString(), out string IP_1, out string IP_2, out string IP_3, out string IP_4);
            Default_IP = new Custom_IP
            {
                IP = ipv4Address + "1~254",
                NetworkIdentifier = Convert.ToInt32(IP_1),
                NetworkPrefix = Convert.ToInt32(IP_2),
                Subnet = Convert.ToInt32(IP_3),
                HostID_Range_1 = 1,
                HostID_Range_2 = 254,
            };

            this.IP_2 = IP_2;
            this.IP_3 = IP_3;
            this.IP_4_1 = "1";
            this.IP_4_2 = "254";
        }

        try
        {
            string ipRangePath = Path.Combine(Path.Combine(SimulationDatabase.DB_BaseFolder_Path, "ServerData"), "IPRangeData.json");
            if (File.Exists(ipRangePath))
            {
                // Malformed JSON throws here and is ignored by the catch below, which leaves the
                // list empty.
                var newCustomIPs = JsonConvert.DeserializeObject<List<Custom_IP>>(File.ReadAllText(ipRangePath));
                if (newCustomIPs != null)
                {
                    foreach (var item in newCustomIPs)
                    {
                        // Multicast entries are never restored into the custom list. Multicast
                        // mode is rebuilt in NextStage from IPv6MulticastLimit.
                        if (!item.IsIPv6Multicast)
                        {
                            CustomIPs.Add(new Custom_IP(item));
                        }
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        // Restore last scan type (default vs custom) independently from CustomIPs list.
        // Prefer the saved last scan config; fall back to SmartDockSDK.Custom_IPs.
        try
        {
            string storePath = GetLastScanConfigPath();
            List<Custom_IP>? last = null;
            // GetLastScanConfigPath creates the ServerData folder if it is missing, even when only
            // reading.
            if (File.Exists(storePath))
            {
                last = JsonConvert.DeserializeObject<List<Custom_IP>>(File.ReadAllText(storePath));
            }
            else if (SmartDockShared.SmartDockSDK.Custom_IPs is { Count: > 0 })
            {
                last = SmartDockShared.SmartDockSDK.Custom_IPs;
            }

            if (last is { Count: > 0 })
            {
                var first = last[0];
                // A saved config from the other address family cannot be restored against the
                // current server, so the default is selected.
                if (first.IsIPv6 != IsIPv6)
                {
                    DefaultIPSelect = true;
                    CustomSelect = false;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = false;
                }
                else if (first.IsIPv6Multicast)
                {
                    IPv6MulticastSelect = true;
                    DefaultIPSelect = false;
                    CustomSelect = false;
                    IPv6CustomRangeSelect = false;
                    iPv6MulticastLimit = (first.IPv6MulticastLimit > 0 ? first.IPv6MulticastLimit : 254).ToString();
                }
                else if (first.Selected)
                {
                    DefaultIPSelect = true;
                    CustomSelect = false;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = false;
                }
                else if (first.IsIPv6DHCPv6Range)
                {
                    DefaultIPSelect = false;
                    CustomSelect = false;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = true;
                }
                else if (first.IsIPv6 && !string.IsNullOrEmpty(first.IPv6Base))
                {
                    DefaultIPSelect = false;
                    CustomSelect = true;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = false;
                    IPv6StartAddress = first.IPv6Base;
                    iPv6ScanQuantity = (first.IPv6Count > 0 ? first.IPv6Count : 1).ToString();
                }
                else if (!first.IsIPv6)
                {
                    DefaultIPSelect = false;
                    CustomSelect = true;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = false;
                }
                else
                {
                    DefaultIPSelect = true;
                    CustomSelect = false;
                    IPv6MulticastSelect = false;
                    IPv6CustomRangeSelect = false;
                }
            }
            else
            {
                DefaultIPSelect = true;
                CustomSelect = false;
                IPv6MulticastSelect = false;
                IPv6CustomRangeSelect = false;
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }


    /// <summary>
    /// Task Delete IP Command
    /// </summary>
    public ICommand TaskDeleteIPCommand
    => new Command<Custom_IP>((item) =>
    {
        // A null item is ignored.
        if (item == null) return;
        selectCustomIP = item;
        try
        {
            CustomIPs.Remove(selectCustomIP);
        }
        catch { }
    });

    /// <summary>
    /// Add Cunstom IP Command
    /// </summary>
    [RelayCommand]
    async Task AddCustIPAsync()
    {
        try
        {
            if(IP_2 == null || IP_3 == null || IP_4_1 == null || IP_4_2 == null)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            cantNullString,
                            okString);
                return;
            }
            
            if (string.IsNullOrEmpty(IP_2.Trim()) ||
            string.IsNullOrEmpty(IP_3.Trim()) ||
            string.IsNullOrEmpty(IP_4_1.Trim())||
            string.IsNullOrEmpty(IP_4_2.Trim())
            )
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            cantEmptyString,
                            okString);
                return;
            }

            // Text that is not a number throws FormatException here, and the catch below shows it
            // to the user.
            int IP_Octet2 = Convert.ToInt32(IP_2);
            int IP_Octet3 = Convert.ToInt32(IP_3);
            int Int_IP_4_1 = Convert.ToInt32(IP_4_1);
            int Int_IP_4_2 = Convert.ToInt32(IP_4_2);

            // The first octet always comes from the server address. On an IPv6 server this throws
            // FormatException, which the catch below reports.
            string CunstomIP = GetFirstOneOctet(RestfulAPI_ServerIP.ServerIP.ToString()) + IP_2 + "." + IP_3 + "." + IP_4_1 + "~" + IP_4_2;
            // Start must not exceed end. Equal values give a single host.
            if (Int_IP_4_1 > Int_IP_4_2)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            sortFailString,
                            okString);
                return;
            }

            // 比較是否有相同網域
            Custom_IP customIP = new Custom_IP
            {
                IP = CunstomIP,
                NetworkIdentifier = Default_IP.NetworkIdentifier,
                NetworkPrefix = Convert.ToInt32(IP_2),
                Subnet = Convert.ToInt16(IP_3),
                HostID_Range_1 = Int_IP_4_1,
                HostID_Range_2 = Int_IP_4_2
            };

            // Each new entry is checked against every existing one. The first overlap found stops
            // the add.
            for (int i = 0; i < CustomIPs.Count; i++)
            {
                if (Custom_IP.IsOverlap(CustomIPs[i], customIP))
                {
                    await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            $"{overlapIPString} {CustomIPs[i].IP} {andString} {customIP.IP}",
                            okString);
                    return;
                }

            }

            CustomIPs.Add(customIP);
            // Only the host fields are cleared. The second and third octets stay filled for the
            // next range.
            IP_4_1 = "";
            IP_4_2 = "";
            DefaultIPSelect = false;
            CustomSelect = true;
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            exceptiontString + e.Message,
                            okString);
        }
    }

    [RelayCommand]
    async Task AddCustIPv6Async()
    {
        try
        {
            // Choosing an IPv6 address entry while another mode is active discards every entry
            // already in the list.
            if (!CustomSelect.GetValueOrDefault())
            {
                CustomIPs.Clear();
                CustomSelect = true;
                IPv6MulticastSelect = false;
                IPv6CustomRangeSelect = false;
            }

            if (string.IsNullOrEmpty(IPv6StartAddress?.Trim()) ||
                string.IsNullOrEmpty(iPv6ScanQuantity?.Trim()))
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    cantEmptyString,
                    okString);
                return;
            }

            string scanAddress = IPv6StartAddress.Trim();
            // The scan quantity must be a whole number of at least 1.
            if (!int.TryParse(iPv6ScanQuantity.Trim(), out int scanQuantity) || scanQuantity <= 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    cantNullString,
                    okString);
                return;
            }

            // Only IPv6 text is accepted. An IPv4 address fails this check.
            if (!IPAddress.TryParse(scanAddress, out IPAddress? parsedAddress) ||
                parsedAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    invalidIPString,
                    okString);
                return;
            }

            Custom_IP newCustomIP = new Custom_IP
            {
                IP = $"{scanAddress} ({scanQuantity} entries)",
                IsIPv6 = true,
                IPv6Base = scanAddress,
                IPv6Count = scanQuantity
            };

            for (int i = 0; i < CustomIPs.Count; i++)
            {
                if (Custom_IP.IsOverlap(CustomIPs[i], newCustomIP))
                {
                    await Shell.Current.CurrentPage.DisplayAlert(
                        warningString,
                        $"{overlapIPString} {CustomIPs[i].IP} {andString} {newCustomIP.IP}",
                        okString);
                    return;
                }
            }

            CustomIPs.Add(newCustomIP);
            DefaultIPSelect = false;
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            exceptiontString + e.Message,
                            okString);
        }
    }

    [RelayCommand]
    async Task AddCustIPv6RangeAsync()
    {
        try
        {
            // Range entries can only be added while range mode is selected.
            if (!IPv6CustomRangeSelect)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    "請先勾選 Target IPv6 Range",
                    okString);
                return;
            }

            // IPv6PrefixDisplay stays unset while the server is IPv4, so range entries are refused
            // there.
            if (string.IsNullOrEmpty(IPv6Range_1) || string.IsNullOrEmpty(IPv6Range_2) ||
                string.IsNullOrEmpty(IPv6PrefixLengthString) ||
                string.IsNullOrEmpty(IPv6PrefixDisplay))
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    cantEmptyString,
                    okString);
                return;
            }

            if (!int.TryParse(IPv6Range_1, out int range1) ||
                !int.TryParse(IPv6Range_2, out int range2))
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    cantNullString,
                    okString);
                return;
            }

            if (range1 > range2)
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    warningString,
                    sortFailString,
                    okString);
                return;
            }

            // Throws on text that is not a number. The catch below shows the message.
            int prefixLength = int.Parse(IPv6PrefixLengthString);

            Custom_IP newCustomIP = new Custom_IP
            {
                IP = $"{IPv6PrefixDisplay}/{prefixLength} ({range1}~{range2})",
                IsIPv6 = true,
                IsIPv6DHCPv6Range = true,
                IPv6Prefix = IPv6PrefixDisplay,
                IPv6PrefixLength = prefixLength,
                IPv6HostID_Range_1 = range1,
                IPv6HostID_Range_2 = range2
            };

            for (int i = 0; i < CustomIPs.Count; i++)
            {
                if (Custom_IP.IsOverlap(CustomIPs[i], newCustomIP))
                {
                    await Shell.Current.CurrentPage.DisplayAlert(
                        warningString,
                        $"{overlapIPString} {CustomIPs[i].IP} {andString} {newCustomIP.IP}",
                        okString);
                    return;
                }
            }

            CustomIPs.Add(newCustomIP);
            IPv6Range_1 = "";
            IPv6Range_2 = "";
            DefaultIPSelect = false;
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(
                warningString,
                exceptiontString + e.Message,
                okString);
        }
    }

    [RelayCommand]
    async Task AddMulticastIPv6Async()
    {
        try
        {
            // Only switches the mode. The multicast entry itself is built in NextStage.
            IPv6MulticastSelect = true;
            CustomSelect = false;
            IPv6CustomRangeSelect = false;
            DefaultIPSelect = false;
        }
        catch (Exception e)
        {
            await Shell.Current.CurrentPage.DisplayAlert(
                warningString,
                exceptiontString + e.Message,
                okString);
        }
    }

    #region 選擇IP來源
    public ICommand DefaultIPSelectCommand { get; }
    public async void DefaultIPSCheckBoxTapped()
    {
        DefaultIPSelect = true;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
        // The same state is applied again after 200 ms. Any change made to these flags by the tap
        // in between is overwritten.
        await Task.Delay(200);
        DefaultIPSelect = true;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
    }

    public ICommand CustIPSelectCommand { get; }
    private async void CustIPSCheckBoxTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = true;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = true;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
    }

    public ICommand LabelDefaultIPSelectCommand { get; }
    /// <summary>
    /// IPv6MulticastSelect is left as it is here. NextStage checks DefaultIPSelect first, so the
    /// default still wins.
    /// </summary>
    private async void DefaultIPSelectLabelTapped()
    {
        DefaultIPSelect = true;
        CustomSelect = false;
        IPv6CustomRangeSelect = false;
        await Task.Delay(200);
        DefaultIPSelect = true;
        CustomSelect = false;
        IPv6CustomRangeSelect = false;
    }

    public ICommand LabelCustIPSelectCommand { get; }
    private async void CustIPSelectLabelTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = true;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = true;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = false;
    }

    public ICommand MulticastSelectCommand { get; }
    private async void MulticastCheckBoxTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = true;
        IPv6CustomRangeSelect = false;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = true;
        IPv6CustomRangeSelect = false;
    }

    public ICommand LabelMulticastSelectCommand { get; }
    private async void MulticastLabelTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = true;
        IPv6CustomRangeSelect = false;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = true;
        IPv6CustomRangeSelect = false;
    }

    public ICommand IPv6CustomRangeSelectCommand { get; }
    private async void IPv6CustomRangeSelectTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = true;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = true;
    }

    public ICommand LabelIPv6CustomRangeSelectCommand { get; }
    private async void LabelIPv6CustomRangeSelectTapped()
    {
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = true;
        await Task.Delay(200);
        DefaultIPSelect = false;
        CustomSelect = false;
        IPv6MulticastSelect = false;
        IPv6CustomRangeSelect = true;
    }
    #endregion

    // Path of the last used scan config, kept in the ServerData folder.
    private string GetLastScanConfigPath()
    {
        string serverDataDir = Path.Combine(
            SimulationDatabase.DB_BaseFolder_Path, "ServerData");
        // Creates the folder so that later writes to this path do not fail.
        if (!Directory.Exists(serverDataDir)) Directory.CreateDirectory(serverDataDir);
        return Path.Combine(serverDataDir, "LastScanConfig.json");
    }

    [RelayCommand]
    async Task NextStage()
    {
        // Ignores repeat presses while the fade and hand-off run. Every path that stays on the
        // page must clear the flag again.
        if(pressBtn)return;
        pressBtn = true;
        DateTime start = DateTime.Now;
        float _sec = 0.300f;
        int _delay = 20;
        // Opacity step per tick. 1 / (0.3 s / 0.02 s) = 1/15 ≈ 0.067, so about 15 ticks of 20 ms
        // fade the page out.
        float scale = 1 / (_sec / (_delay / 1000f));

        for (float i = 1; i >= 0; i -= scale)
        {
            var _time = DateTime.Now - start;
            // If the fade takes more than 1.3 s in total, opacity is forced to 0 and the loop
            // stops.
            if(_time.TotalSeconds> _sec+1f)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LeavePageOpacity = 0;  
                });
                break;  
            }
            // The 0.05 offset makes the fade reach 0 slightly sooner. Math.Max keeps the value
            // from going negative.
            var val = Math.Max(0,i-0.05f);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LeavePageOpacity = val;  
            });
            await Task.Delay(_delay);  
        }
        
        // The shared list and total are rebuilt from scratch on every start, so entries from a
        // previous run never carry over.
        SmartDockSDK.Custom_IPs.Clear();
        Custom_IP.AllIPQuantity = 0;
        // .Value throws if DefaultIPSelect is still null. Loading must have run and reached one of
        // its selection branches first.
        if (DefaultIPSelect.Value)
        {
            // Selected = true is what lets Loading recognise a default choice when it reads the
            // last scan config.
            SmartDockSDK.Custom_IPs.Add(new Custom_IP(Default_IP) { Selected = true });
            Custom_IP.AllIPQuantity = SmartDockSDK.Custom_IPs[0].ThisIPQuantity;
        }
        else if (IPv6MulticastSelect)
        {
            if (!int.TryParse(iPv6MulticastLimit, out int _iPv6MulticastLimit))
            {
                _iPv6MulticastLimit = 254;
            }
            // Clamps the multicast limit to 1..254, and text that is not a number becomes 254. For
            // example, "0" gives 1 and "500" gives 254.
            _iPv6MulticastLimit = Math.Max(1, _iPv6MulticastLimit);
            _iPv6MulticastLimit = Math.Min(254, _iPv6MulticastLimit);


            Custom_IP multicastIP = new Custom_IP
            {
                IP = "IPv6 Multicast (ff02::1)",
                IsIPv6 = true,
                IsIPv6Multicast = true,
                IPv6Base = "ff02::1",
                IPv6Count = 1,
                IPv6MulticastLimit = _iPv6MulticastLimit,
                Selected = true
            };
            SmartDockSDK.Custom_IPs.Add(multicastIP);
            // Multicast counts as a single target, whatever its limit.
            Custom_IP.AllIPQuantity = 1;
        }
        else
        {
            // With no custom entries the page is made visible and unlocked again, and navigation
            // does not happen.
            if (CustomIPs == null || CustomIPs.Count == 0)
            {
                LeavePageOpacity = 1;  
                pressBtn = false;
                await Shell.Current.CurrentPage.DisplayAlert(
                            warningString,
                            selectCustIPString,
                            okString);
                return;
            }

            foreach (Custom_IP item in CustomIPs)
            {
                SmartDockSDK.Custom_IPs.Add(new Custom_IP(item));
                // The total is the sum of each entry's ThisIPQuantity.
                Custom_IP.AllIPQuantity += item.ThisIPQuantity;
            }
        }

        try
        {
            // The custom list is saved in every mode, including default and multicast, so the
            // entries the user added are reloaded next time.
            string jsonString = JsonConvert.SerializeObject(CustomIPs.Where(x => !x.IsIPv6Multicast).ToList(), Formatting.Indented);
            
            string serverDataPath = Path.Combine(
                SimulationDatabase.DB_BaseFolder_Path, "ServerData");
            if (!Directory.Exists(serverDataPath))
                Directory.CreateDirectory(serverDataPath);
                
            File.WriteAllText(Path.Combine(serverDataPath, "IPRangeData.json"), jsonString);

            // Also persist the current scan config SEPARATELY from CustomIPs, as a single
            // source of truth for the last used scan — including the default_ip selection,
            // which isn't reflected in CustomIPs alone.
            string lastScanConfigPath = GetLastScanConfigPath();
            
            string scanChangeInfo;
            // Saves exactly what was handed to SmartDockSDK. Loading reads this file to restore
            // which mode was last used.
            scanChangeInfo = JsonConvert.SerializeObject(SmartDockShared.SmartDockSDK.Custom_IPs, Formatting.Indented);
            File.WriteAllText(lastScanConfigPath, scanChangeInfo);
        }
        catch (Exception)
        {
            // Silent save — never block the scan start.
        }
        // Cleared before navigating. The opacity stays at 0 and is reset by Loading.
        pressBtn = false;
        try
        {
            MessagingCenter.Send(this, "NavigateToAutoScanningPage");
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    navigationErrorString,
                    ex.Message,
                    okString);
            });
        }
    }

    [RelayCommand]
    async Task BackPri()
    {
        try
        {
            MessagingCenter.Send(this, "NavigateToHome");
        }
        catch (Exception ex2)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Shell.Current.CurrentPage.DisplayAlert(
                    navigationErrorString,
                    ex2.Message,
                    okString);
            });
        }
    }

    /// <summary>
    /// get IP octect 1,2 and 3
    /// </summary>
    public string GetFirstThreeOctets(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            throw new ArgumentException(nullorEmptyIPString);

        string[] octets = ipAddress.Split('.');
        if (octets.Length != 4)
            throw new FormatException(invalidIPString);

        return $"{octets[0]}.{octets[1]}.{octets[2]}.";
    }

    
    /// <summary>
    /// get IP octect 1 and 2
    /// </summary>
    public string GetFirstSecOctets(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            throw new ArgumentException(nullorEmptyIPString);

        
        string[] octets = ipAddress.Split('.');
        if (octets.Length != 4)
            throw new FormatException(invalidIPString);

        return $"{octets[0]}." + $"{octets[1]}."; 
    }


    /// <summary>
    /// get IP octect 1
    /// </summary>
    public string GetFirstOneOctet(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            throw new ArgumentException(nullorEmptyIPString);

        // 使用 '.' 來分割 IP 地址
        string[] octets = ipAddress.Split('.');
        if (octets.Length != 4)
            throw new FormatException(invalidIPString);

        return octets[0] +".";
    }

    /// <summary>
    /// get IP octects 1 to 4
    /// </summary>
    public void GetFirstThreeOctets(string ipAddress, out string iP1, out string iP2, out string iP3, out string iP4)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            throw new ArgumentException(nullorEmptyIPString);

        // Returns all four parts as text, with the same checks as above.
        string[] octets = ipAddress.Split('.');
        if (octets.Length != 4)
            throw new FormatException(invalidIPString);

        iP1 = octets[0];
        iP2 = octets[1];
        iP3 = octets[2];
        iP4 = octets[3];
    }
}
