using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Win32;
using SmartDockShared;
using SmartDockShared.Snmp;
using System.Text.RegularExpressions;
using static SmartDockShared.SmartDockSDK;

namespace SmartDockDeploymentApp.Views.AddDevice;
public partial class AddingView :ContentView
{
    private List<CheckBox> ckb_DevicesSelect;
    private List<DiscoveredDevice> Discovereds_Page = new List<DiscoveredDevice>(); // 當前頁顯示的 Discovereds
    private const int PageSize = 5; // 每页數量
    /// <summary>
    /// A 1-based page number, kept within 1..AllDatasCount by SetDocksToTable.
    /// </summary>
    private int PageLocation = 1;
    /// <summary>
    /// The page count. It is 0 when nothing has been discovered.
    /// </summary>
    private decimal AllDatasCount;
    private string avaliableString, noDeviceSelectString, noDevoceAcailableString, deviceAvailableString, onedeviceAvailablString, deviceSelectedString, modelString, iPString,statusString,previouslyString;
    public List<bool> DeviceSelected_Ckb = new List<bool>();
    public List<string> Device_UUID = new List<string>();
    private bool all_Doing,singleDoing;
    public AddingView()
    {
        InitializeComponent();
        this.PropertyChanged += AddingView_PropertyChanged;
        DeviceSelected_Ckb = new List<bool>();
        Device_UUID = new List<string>();
        Language_Initial();
    }

    private void OnPage_Loaded(object sender, EventArgs e)
    {
        PageSwitcher_initial();
    }

    private void Language_Initial()
    {
        lab_ManageByServer.Text = App.LocManager["AddingView_ManageByServer"];
        lab_ManageByAPP.Text = App.LocManager["AddingView_ManageByAPP"];
        noDevoceAcailableString = App.LocManager["AddingView_NoDevoceAvailable"];
        noDeviceSelectString = App.LocManager["AddingView_NoDeviceSelect"];
        deviceAvailableString = App.LocManager["AddingView_DeviceAvailable"];
        onedeviceAvailablString = App.LocManager["AddingView_OneDeviceSelect"];
        deviceSelectedString = App.LocManager["AddingView_DeviceSelected"];
        modelString= App.LocManager["DevicePage_Model"];
        iPString = App.LocManager["DevicePage_IP"];
        statusString = App.LocManager["DevicePage_Status"];
        previouslyString= App.LocManager["AddingView_Previously"];
    }


    private void PageSwitcher_initial()
    {
        // Returns to page 1 and drops the checkboxes, so the next table build creates fresh ones
        // for the current discovery list.
        PageLocation = 1;
        PageSwitcher.Text = PageLocation.ToString();
        ckb_DevicesSelect = null;
    }

    //>Page ☑ 更改值
    /// <summary>
    /// 頁面內元件值改變
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void AddingView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The table is rebuilt only when the view becomes visible. Other property changes and
        // hiding are ignored.
        if (e.PropertyName != "IsVisible")
        {
            return;
        }

        if (!IsVisible)
        {
            return;
        }

        ckb_DevicesSelect = null;

        // 設備計數
        if (SmartDockSDK.Discovereds == null || SmartDockSDK.Discovereds.Length == 0)
        {
            avaliableString = noDevoceAcailableString + " / ";
            DeviceQuantity.Text = avaliableString + noDeviceSelectString;
            GenerateTable();
            return;
        }


        //>ckbSelected 過濾
        Int32 justShow = 0;
        // Both lists are rebuilt one entry per discovered device, so Refresh_DeviceSelected can
        // index them with the same index as ckb_DevicesSelect.
        DeviceSelected_Ckb.Clear();
        Device_UUID.Clear();
        foreach (var d in SmartDockSDK.Discovereds)
        {
            DeviceSelected_Ckb.Add(false);
            Device_UUID.Add(d.Variable.UUID.ToString());

            // A device is left out of the available count only when it has the clear-provision
            // endpoint, is connected, and its ServerUrl does not contain this app's Server_IP.
            if (d.Variable.Has_ClearProvision_Endpoint)
            {
                //>Server control by app
                if (d.Variable.MQTTConnectionStatus == 1)
                {
                    if (!(d.Variable.ServerUrl.Contains(SmartDockSDK.Server_IP.ToString()))) //>others app control
                    {
                        continue;
                    }
                }
            }

            justShow++;
        }

        if (justShow == 1)
        {
            avaliableString = justShow.ToString() + deviceAvailableString;
            DeviceQuantity.Text = avaliableString + noDeviceSelectString;
        }
        else
        {
            avaliableString = justShow.ToString() + deviceAvailableString;
            DeviceQuantity.Text = avaliableString + noDeviceSelectString;
        }

        GenerateTable();
    }

    //<Page ☑ 更改值
    private void GenerateTable()
    {
        DynamicTableGrid.Clear();
        DynamicTableGrid.ColumnDefinitions.Clear();
        DynamicTableGrid.RowDefinitions.Clear();
        DynamicTableGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
        DynamicTableGrid.VerticalOptions = LayoutOptions.Start;
        DynamicTableGrid.Margin = new Thickness(0, 0);

        // 設定標題
        string[] headers = { "#" , modelString , "Serial Number", iPString , statusString,  previouslyString};

        DynamicTableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });//># 的欄位
        // Builds six data columns after the checkbox column. Model, serial and last-manager (2, 3,
        // 6) stretch and the rest size to content, so the header background spans headers.Length +
        // 1 = 7 columns.
        for (int i = 1; i < headers.Length + 1; i++)
        {
            if (i == 2 || i == 3 || i == 6)
            {
                DynamicTableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            else
            {
                DynamicTableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
        }

        DynamicTableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // 添加表頭背景顏色
        Color headerBackgroundColor = Color.FromRgb(245, 245, 245);
        var header = new BoxView { Color = headerBackgroundColor };
        header.HorizontalOptions = LayoutOptions.Fill;
        header.VerticalOptions = LayoutOptions.Fill;
        DynamicTableGrid.Add(header, 0, 0);
        Grid.SetColumnSpan(header, headers.Length + 1);

        //>༺Window 全選☑༻
        var checkbox = new CheckBox { Color = Colors.LightGray ,  AutomationId = "all_Selected", IsChecked = false };
        checkbox.BackgroundColor=Colors.White;
        checkbox.HorizontalOptions= LayoutOptions.Start;
        checkbox.VerticalOptions = LayoutOptions.Center;
        checkbox.Margin=new Thickness(0,0,0,0);
        // The select-all box shares cell (0,0) with the header background, and it is added after
        // it so it draws on top.
        DynamicTableGrid.Add(checkbox, 0, 0);
        checkbox.CheckedChanged += CheckBoxAll_CheckedChanged;
        //<༺Window 全選☑༻
        for (int i = 0; i < headers.Length; i++)
        {
            var row = new Label
            {
                Text = headers[i],
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10),
                TextColor = Colors.Black,
                BackgroundColor = Colors.Transparent,
                FontAttributes= FontAttributes.Bold,
            };
            DynamicTableGrid.Add(row, i + 1, 0);
        }
        // 設定數據

        // 計算最大顯示次數
        if (SmartDockSDK.Discovereds == null || SmartDockSDK.Discovereds.Length == 0)
        {
            AllDatasCount = 0;
        }
        else
        {
            // Rounds up so a partial last page still counts, for example 12 devices / 5 gives 2.4,
            // which becomes 3 pages.
            AllDatasCount = Math.Ceiling((decimal)SmartDockSDK.Discovereds.Length / PageSize);
        }

        SetDocksToTable(PageLocation);
    }

    private void SetDocksToTable(int _page)
    {
        List<(string deviceType, string serialNumber, string ipAddress, string conStatus , string serverUrl)> data = new();//>(SmartDock型號,開啟序號,路由位置,是否受伺服器控管,是否被控管伺服器URL(無值表示無被控管))
        if (SmartDockSDK.Discovereds == null || SmartDockSDK.Discovereds.Length == 0)
        {
            // With nothing discovered, the pager label and entry are not updated here.
            return;
        }
        else
        {
            //>換頁判定
            if (_page<1)
            {
                PageLocation = 1;
            }
            else if(_page>AllDatasCount)
            {
                PageLocation=(int)AllDatasCount;
            }
            //<換頁判定
        }

        PageSwitcher.Text = PageLocation.ToString();
        lab_PageLication.Text = PageLocation.ToString() + " / " + AllDatasCount.ToString("0");
        // 根據當前頁碼計算數據範圍
        var startIndex = (PageLocation - 1) * PageSize;

        if(Discovereds_Page==null)
        {
            Discovereds_Page = new List<DiscoveredDevice>();
        }
        else
        {
            Discovereds_Page?.Clear();
        }

        foreach (var d in SmartDockSDK.Discovereds.Skip(startIndex).Take(PageSize))
        {
            Discovereds_Page?.Add(d);
        }

        data.Clear();
        foreach (var d in Discovereds_Page)
        {
            //>處理URL字眼
            string SeverIP_Prossing = Regex.Replace(d.Variable.ServerUrl, @"^.*//|:.*$", "");//>提取字符
            //<
            data.Add((d.Variable.Model, d.Variable.SerialNo,d.Variable.IPAddress.ToString(), d.Variable.MQTTConnectionStatus.ToString(), SeverIP_Prossing));
        }
        // The boxes are built only when the list is null, which happens on Loaded and each time
        // the view becomes visible, so they match the discovery list of that showing.
        if (ckb_DevicesSelect == null)
        {
            ckb_DevicesSelect = new List<CheckBox>();
            //>༺Dock ☑༻
            for (int i = 0; i < SmartDockSDK.Discovereds.Length; i++)
            {
                if (IsDockCanProvision(i))
                {
                    var check_pDock = new CheckBox { Color = Colors.LightGray };
                    check_pDock.BackgroundColor = Colors.White;
                    check_pDock.AutomationId = "ckb_" + i.ToString();
                    check_pDock.IsChecked = false;
                    check_pDock.HorizontalOptions = LayoutOptions.Start;
                    check_pDock.VerticalOptions = LayoutOptions.Center;
                    check_pDock.Margin = new Thickness(0, 0, 0, 0);
                    ckb_DevicesSelect.Add(check_pDock);
                }
                else
                {
                    var check_pDockDisable = new CheckBox { Color = Colors.LightGray };
                    check_pDockDisable.BackgroundColor = Colors.White;
                    // The "canNotProv_" prefix marks a device that is already provisioned.
                    // Select-all and the counter test for the "ckb_" prefix, so these boxes are
                    // never counted, and the row loop never places them in the grid.
                    check_pDockDisable.AutomationId = "canNotProv_" + i.ToString();
                    check_pDockDisable.IsChecked = false;
                    check_pDockDisable.HorizontalOptions = LayoutOptions.Start;
                    check_pDockDisable.VerticalOptions = LayoutOptions.Center;
                    check_pDockDisable.Margin = new Thickness(0, 0, 0, 0);
                    ckb_DevicesSelect.Add(check_pDockDisable);
                }
            }
            //<༺Dock ☑༻
        }
        for (int i = 0; i < data.Count; i++)
        {
            var item = data[i];
            DynamicTableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            //>༺Dock ☑༻
            if (IsDockCanProvision(i + startIndex))
            {
                // ckb_DevicesSelect holds one box per discovered device in discovery order, so the
                // global index i + startIndex picks this row's box. Boxes are reused across pages,
                // which keeps ticks alive when paging away and back.
                var check_pDock = ckb_DevicesSelect[i+ startIndex];
                DynamicTableGrid.Add(check_pDock, 0, i + 1);
                check_pDock.CheckedChanged += CheckBoxDev_CheckedChanged;
            }
            //<༺Dock ☑༻

            //>༺Dock 序號༻
            DynamicTableGrid.Add(new Label
            {
                Text = (i+1).ToString(),
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0),
            }, 1, i + 1);
            //<༺Dock 序號༻


            //>༺Dock 型號༻
            DynamicTableGrid.Add(new Label
            {
                Text = item.deviceType,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }, 2, i + 1);
            //<༺Dock 型號༻


            //>༺Dock 系列號༻
            DynamicTableGrid.Add(new Label
            {
                Text = item.serialNumber,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }, 3, i + 1);
            //<༺Dock 系列號༻


            //>༺Dock IP༻
            DynamicTableGrid.Add(new Label
            {
                Text = item.ipAddress,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }, 4, i + 1);
            //<༺Dock IP༻
            string conStatusPath = "";
            //>༺Dock 連接狀況༻
            if (Discovereds_Page[i].Variable.MQTTConnectionStatus != 1)
            {
                conStatusPath = "ready.png";
            }
            else
            {
                if (Discovereds_Page[i].Variable.ClearProvisionFlag == 1)
                {  
                    conStatusPath = "connected_by_app.png";
                }
                else
                {
                    conStatusPath = "connected_by_server.png";
                }
            }
            DynamicTableGrid.Add(new Image
            {
                Source = ImageSource.FromFile(conStatusPath),
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }, 5, i + 1);
            //<༺Dock 連接狀況༻

            //>༺ Dock SeverIP Address༻
            Grid g = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition{ Width = GridLength.Auto } , new ColumnDefinition{ Width = GridLength.Star } },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            Label dockSeverIP_tx = new Label
            {
                Text = item.serverUrl,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5, 0),
            };
            g.Add(dockSeverIP_tx, 1, 0);
            Image dockSeverIP_Img = new Image();
            // The last-manager icon appears only when a host was extracted and the device exposes
            // the clear-provision endpoint. Otherwise the cell shows just the text.
            if (!String.IsNullOrEmpty(item.serverUrl))
            {
                if (Discovereds_Page[i].Variable.Has_ClearProvision_Endpoint)
                {
                    if (Discovereds_Page[i].Variable.ClearProvisionFlag == 1)  //>操控權應用程式
                    {
                        dockSeverIP_Img = new Image
                        {
                            Source = "lasttimeapp.png" ,
                            WidthRequest = 20,
                            HeightRequest = 20,
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                        };
                        g.Add(dockSeverIP_Img, 0, 0);
                    }
                    else  //>操控權伺服器狀態
                    {
                        dockSeverIP_Img = new Image
                        {
                            Source = "lasttimeserver.png",
                            WidthRequest = 30,
                            HeightRequest = 30,
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                        };
                        g.Add(dockSeverIP_Img, 0, 0);
                    }
                }
            }

            DynamicTableGrid.Add(g, 6, i + 1);
            //<༺ Dock SeverIP Address༻
        }
    }

    //>使用者按下頁面切換器
    private void PageSwitcherHandle(object sender, TextChangedEventArgs e)
    {
        try
        {
            if (sender is Entry entry)
            {
                // 過濾非數字字串
                string numericText = new string(e.NewTextValue.Where(char.IsDigit).ToArray());

                // 確保 Entry 的 Text 被更新
                if (entry.Text != numericText)
                {
                    entry.Text = numericText;
                }
            }
        }
        catch
        {
        }
    }

    private void ImageButtonLeftPage_Clicked(object sender, EventArgs e)
    {
        PageLocation--;
        GenerateTable();
    }

    private void ImageButtonRightPage_Clicked(object sender, EventArgs e)
    {
        PageLocation++;
        GenerateTable();
    }

    private void PageSwitcherEnter(object sender, EventArgs e)
    {
        try
        {
            var entry = sender as Entry;
            short pageNumber = 1;
            // An empty or non-numeric entry, or one above 32767, throws and is swallowed, so the
            // page stays where it was. A value of 0 is clamped to page 1.
            pageNumber = Convert.ToInt16(entry.Text);
            PageLocation = pageNumber;
            GenerateTable();
        }
        catch
        {
        }
    }
    //<使用者按下頁面切換器

    /// <summary>
    /// 全選狀態改變
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CheckBoxAll_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // The select-all handler sets singleDoing while it syncs the header box from a device box.
        // This return stops that sync from ticking or clearing every device.
        if (singleDoing)
        {
            return;
        }

        // all_Doing makes each device handler return early while many boxes change at once. The
        // counter is then refreshed once, below.
        all_Doing = true;
        try
        {
            if ((sender as CheckBox).IsChecked)
            {
                // The change covers every page, not only the visible one. Already-provisioned
                // boxes are forced off.
                foreach (CheckBox c in ckb_DevicesSelect)
                {
                    if (c.AutomationId.IndexOf("ckb_") == 0)
                    {
                        c.IsChecked = true;
                    }
                    else
                    {
                        c.IsChecked = false;
                    }
                }

            }
            else
            {
                foreach (CheckBox c in ckb_DevicesSelect)
                {
                    c.IsChecked = false;
                }
            }


            Refresh_DeviceSelected();
        }
        catch
        {
            return;
        }
        finally
        {
            all_Doing = false;
        }
    }

    /// <summary>
    /// Dock選擇狀態改變
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CheckBoxDev_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (all_Doing)
        {
            return;
        }

        singleDoing = true;
        CheckBox ck_All = null;
        try
        {

            //>勾選架全選框
            Boolean isChecked_All = true;
            // Only boxes placed in the grid are scanned, so select-all reflects whether every
            // provisionable box on the current page is ticked.
            foreach (var c in DynamicTableGrid.Children)
            {
                if (c is CheckBox)
                {
                    if ((c as CheckBox).AutomationId == "all_Selected")
                    {
                        ck_All = c as CheckBox;
                    }
                    else
                    {
                        CheckBox ck_Dock = c as CheckBox;
                        if (ck_Dock != null)
                        {
                            isChecked_All &= ck_Dock.IsChecked;

                        }
                    }
                }
            }

            if ((ck_All != null) && (ck_All.IsChecked != isChecked_All))
            {
                ck_All.IsChecked = isChecked_All;
            }

            //<勾選架全選框
            Refresh_DeviceSelected();

        }
        catch
        {
            return;
        }

        finally
        {
            singleDoing = false;
        }
    }

    /// <summary>
    /// 更新計數器
    /// </summary>
    private void Refresh_DeviceSelected()
    {
        try
        {
            //>選擇的項次，所有不在頁面上的項會被設為 false
            for (int i = 0; i < ckb_DevicesSelect.Count; i++)
            {
                var ck = ckb_DevicesSelect[i];
                // Already-provisioned devices always count as unselected, whatever their box
                // shows.
                if (ck.AutomationId.IndexOf("ckb_") == 0)
                {
                    DeviceSelected_Ckb[i] = ck.IsChecked;
                }
                else
                {
                    DeviceSelected_Ckb[i] = false;
                }
            }
            //<選擇的項次，所有不在頁面上的項會被設為 false
            int selected = DeviceSelected_Ckb.Count(x => x);
            // Exactly one selection uses its own wording. Zero and several use the count followed
            // by deviceSelectedString.
            if (selected == 1)
            {
                DeviceQuantity.Text = avaliableString + onedeviceAvailablString;
            }
            else
            {
                DeviceQuantity.Text = avaliableString + selected.ToString() + deviceSelectedString;
            }
        }
        catch
        {
        }
    }

    private Boolean IsDockCanProvision(int _index)
    {
        // An MQTT status of 1 means the device is already managed, so it cannot be added. Any
        // other value counts as provisionable.
        if (SmartDockSDK.Discovereds[_index].Variable.MQTTConnectionStatus == 1)//>The Dock is be provisioned.
        {
            return false;
        }
        else                                                                      //>The Dock is not be provisioned.
        {
            return true;
        }
    }
}
