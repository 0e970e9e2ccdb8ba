using System;
using System.Linq;
using System.Net;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.ViewModels.Gen2;
using SmartDockDeploymentApp.Utils;
using RestfulAPI_Server.Web;
using System.Net.Sockets;
using System.Text.Json;

namespace SmartDockDeploymentApp.Pages.Gen2;

public partial class IPRangePage : ContentPage
{
    public IPRangePage()
    {
        InitializeComponent();
        Language_Initial();
        MessagingCenter.Subscribe<IPRangeViewModel>(this, "NavigateToHome", async (sender) =>
        {
            // The "//" prefix makes this an absolute Shell route, so Home replaces the navigation
            // stack instead of being pushed on top of this page.
            await NavigateWithRecovery.NavigateWithRecoveryAsync("//Home", "Home");
        });

        MessagingCenter.Subscribe<IPRangeViewModel>(this, "NavigateToAutoScanningPage", async (sender) =>
        {
            await NavigateWithRecovery.NavigateWithRecoveryAsync("//AutoScanningPage", nameof(AutoScanningPage));
        });
    }

    private void Language_Initial()
    {
        // 移除标题的闪烁text
        this.lab_IPofDevice.Text = App.LocManager["IPRangePage_IPofDevice"];
        this.lab_Scanning.Text = App.LocManager["IPRangePage_Scanning"];
        this.lab_DiscoveredList.Text = App.LocManager["IPRangePage_DiscoveredList"];
        this.lab_IPRangeTitle1.Text = "";
        this.lab_IPRangeTitle2.Text = App.LocManager["IPRangePage_Title2"];

        this.BackButton.Text = App.LocManager["IPRangePage_Back"];
        this.NextStage.Text = App.LocManager["IPRangePage_Next"];
    }

    /// <summary>
    /// 页面显示时加载数据
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        LoadData();
        Image_Initial();

    }

    /// <summary>
    /// 初始化图标
    /// </summary>
    private async void Image_Initial()
    {

    }

    /// <summary>
    /// 加载数据
    /// </summary>
    private void LoadData()
    {
        if (BindingContext is IPRangeViewModel viewModel)
        {
            viewModel.Loading();
            
            // 初始化IPv6前缀/可调部分显示
            UpdatePrefixDisplay(viewModel);
            
            // 初始化IPv6扫描数量为254
            Ety_IPv6ScanQty.Text = "254";
            
            // 初始化IPv6局域网扫描范围为254
            Ety_IPv6MulticastLimit.Text = viewModel.IPv6MulticastLimit ?? "254";
        }
    }


    /// <summary>
    /// 文本框内容变化
    /// 限制最大255，不允许填写大于255的数
    /// 采用自动补足原理，大于255时能够自动调整为255
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender == null)
        {
            return;
        }

        if (!(sender is Entry))
        {
            return;
        }

        Entry entry = sender as Entry;

        try
        {
            if (!string.IsNullOrEmpty(e.NewTextValue))
            {
                // 判断输入的值是否为数字
                if (!e.NewTextValue.All(char.IsDigit))
                {
                    // Non-digit input is reverted but the method keeps going. The clamping below
                    // then works on the old text.
                    entry.Text = e.OldTextValue;
                }
            }


            // IP输入框
            if (sender == Ety_IP_2 || sender == Ety_Subnet)
            {
                // An emptied field becomes "0" rather than staying blank.
                if (string.IsNullOrEmpty(entry.Text))
                {
                    entry.Text = "0";
                    return;
                }

                // A digit string too long for an int, such as "99999999999", makes Convert.ToInt32
                // throw an OverflowException, and the catch block puts the previous text back.
                int value = Convert.ToInt32(entry.Text);

                // 最小值为0
                if (value < 0)
                {
                    entry.Text = "0";
                    return;
                }

                // 最大值为255
                if (value > 255)
                {
                    entry.Text = "255";
                    return;
                }

                // 保留最后输入
                entry.Text = value.ToString();
            }
            // HostID输入框
            else if (sender == Ety_HostID1 || sender == Ety_HostID2)
            {
                if (string.IsNullOrEmpty(entry.Text))
                {
                    entry.Text = "0";
                    return;
                }

                int value = Convert.ToInt32(entry.Text);

                // 最小值不可以为0
                if (value < 0)
                {
                    entry.Text = "1";
                    return;
                }

                // 最大值为254
                if (value > 255)
                {
                    entry.Text = "254";
                    return;
                }

                // 保留最后输入
                entry.Text = value.ToString();
            }
        }
        catch
        {
            entry.Text = e.OldTextValue;
        }
    }

    /// <summary>
    /// IPv6小范围扫描输入框内容变化
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnIPv6EntryTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!(sender is Entry entry))
        {
            return;
        }

        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        try
        {
            if (!string.IsNullOrEmpty(e.NewTextValue))
            {
                // 判断输入的值是否为数字
                if (!e.NewTextValue.All(char.IsDigit))
                {
                    entry.Text = e.OldTextValue;
                    return;
                }
            }

            // Unlike the other IPv6 fields, an emptied field here stays empty and the view model
            // is not touched.
            if (string.IsNullOrEmpty(entry.Text))
            {
                return;
            }

            int value = Convert.ToInt32(entry.Text);

            // IPv6前缀最后长度（默认64）
            if (entry == Ety_IPv6PrefixLength)
            {
                // 最小值为1
                if (value < 1)
                {
                    entry.Text = "1";
                }
                
                // 最大值为128
                if (value > 128)
                {
                    entry.Text = "128";
                }
                
                // 更新前缀/可调部分显示
                UpdatePrefixLengthLabel(entry.Text);
            }
            // IPv6范围1、范围2（0-65535）
            else if (entry == Ety_IPv6Range1 || entry == Ety_IPv6Range2)
            {
                // 最小值为0
                if (value < 0)
                {
                    entry.Text = "0";
                }
                
                // 最大值为65535
                if (value > 65535)
                {
                    entry.Text = "65535";
                }
            }
        }
        catch
        {
            entry.Text = e.OldTextValue;
        }
    }

    /// <summary>
    /// 更新前缀/可调部分显示
    /// </summary>
    /// <param name="prefixLength">前缀长度</param>
    private void UpdatePrefixLengthLabel(string prefixLength)
    {
        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        UpdatePrefixDisplay(viewModel);
    }

    /// <summary>
    /// 根据ViewModel中的IPv6PrefixDisplay更新显示
    /// </summary>
    /// <param name="viewModel">视图模型</param>
    private void UpdatePrefixDisplay(IPRangeViewModel viewModel)
    {
        // A null or empty display also leaves the labels unchanged.
        if (string.IsNullOrEmpty(viewModel.IPv6PrefixDisplay))
        {
            return;
        }
        
        // 解析前缀/可调部分
        string[] parts = viewModel.IPv6PrefixDisplay.Split('|');
        // IPv6PrefixDisplay must look like "fixed|variable". Any other shape leaves both labels
        // showing their previous text.
        if (parts.Length == 2)
        {
            if (PrefixPartLabel != null)
            {
                PrefixPartLabel.Text = parts[0];
            }
            if (VariablePartLabel != null)
            {
                VariablePartLabel.Text = parts[1];
            }
        }
    }

    /// <summary>
    /// IPv6扫描数量输入框内容变化
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnIPv6ScanQtyTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!(sender is Entry entry))
        {
            return;
        }

        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        try
        {
            // Filling in "1" raises TextChanged again, and that second pass stores "1" in the view
            // model.
            if (string.IsNullOrEmpty(entry.Text))
            {
                entry.Text = "1";
                return;
            }

            int value = Convert.ToInt32(entry.Text);

            if (value < 1)
            {
                entry.Text = "1";
            }
            else if (value > 254)
            {
                entry.Text = "254";
            }

            // 更新ViewModel中的数量属性，供其他模式共享
            viewModel.IPv6ScanQuantity = entry.Text ?? "1";
        }
        catch
        {
            entry.Text = e.OldTextValue;
        }
    }

    /// <summary>
    /// IPv6组播局域网扫描范围输入框内容变化
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnIPv6MulticastLimitTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!(sender is Entry entry))
        {
            return;
        }

        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        try
        {
            if (string.IsNullOrEmpty(entry.Text))
            {
                // An empty limit falls back to "254", the same default LoadData uses.
                entry.Text = "254";
                return;
            }

            int value = Convert.ToInt32(entry.Text);

            if (value < 1)
            {
                entry.Text = "1";
            }
            else if (value > 254)
            {
                entry.Text = "254";
            }

            // 更新ViewModel中的存储范围，供其他模式共享
            viewModel.IPv6MulticastLimit = entry.Text ?? "254";
        }
        catch
        {
            entry.Text = e.OldTextValue;
        }
    }

    /// <summary>
    /// IPv6范围扫描地址输入框内容变化
    /// </summary>
    private void OnIPv6StartAddressTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!(sender is Entry entry))
        {
            return;
        }

        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        // 过滤掉IPv6表示信息中的 % 及以后的内容
        string newText = e.NewTextValue ?? "";
        // A zone index is dropped, so "fe80::1%12" becomes "fe80::1". Setting Text raises this
        // handler again, and that pass has no '%' and only stores the value.
        if (newText.Contains("%"))
        {
            int index = newText.IndexOf("%");
            newText = newText.Substring(0, index);
            entry.Text = newText; // 立即更新输入框，让用户看到过滤后的结果
        }

        viewModel.IPv6StartAddress = newText;
    }

    /// <summary>
    /// IPv6起始地址输入框失去焦点时，如果为空则自动填充本机IPv6地址
    /// </summary>
    private void OnIPv6StartAddressCompleted(object sender, EventArgs e)
    {
        if (!(sender is Entry entry))
        {
            return;
        }

        if (!(BindingContext is IPRangeViewModel viewModel))
        {
            return;
        }

        // 如果输入框为空，自动填充本机IPv6地址
        if (string.IsNullOrWhiteSpace(entry.Text))
        {
            try
            {
                // Any exception from reading the server address is swallowed and the field stays
                // blank.
                IPAddress defaultIPv6 = RestfulAPI_ServerIP.ServerIP;
                // An IPv4 server address is ignored and the field stays blank.
                if (defaultIPv6.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    entry.Text = defaultIPv6.ToString();
                    viewModel.IPv6StartAddress = defaultIPv6.ToString();
                }
            }
            catch
            {
                // 如果无法获取IPv6地址，保持为空
            }
        }
    }


}
