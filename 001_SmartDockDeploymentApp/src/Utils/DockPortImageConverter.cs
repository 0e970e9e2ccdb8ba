using System.Globalization;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// dock port 轉換為 狀態圖片
    /// </summary>
    public class DockPortImageConverter : IValueConverter
    {
        public PortType PortType { get; set; }
        public string? DefaultValue { get; set; }
        public string? ActiveValue { get; set; }
        public string? MixActiveValue { get; set; }
        public string? MixDisabledValue { get; set; }
        public string? DisabledValue { get; set; }
        public string? EthernetTimeoutValue { get; set; }
        public string? EthernetCertFailValue { get; set; }
        /// <summary>
        /// Picks the image for one port type of a dock. Unset image properties are overwritten on
        /// the instance at the first call, so later calls see "" rather than null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (DefaultValue == null)
                {
                    DefaultValue = "";
                }

                if (ActiveValue == null)
                {
                    ActiveValue = "";
                }

                if (MixActiveValue == null)
                {
                    MixActiveValue = "";
                }

                if (MixDisabledValue == null)
                {
                    MixDisabledValue = "";
                }

                if (DisabledValue == null)
                {
                    DisabledValue = "";
                }

                // Runs after DefaultValue has been replaced, so an unset Ethernet image falls back
                // to the default image, or to "" if that was unset too.
                if(EthernetTimeoutValue == null)
                {
                    EthernetTimeoutValue = DefaultValue;
                }

                if (EthernetCertFailValue == null)
                {
                    EthernetCertFailValue = DefaultValue;
                }

                // Null, and any value that is not a DockStatus, ends at DefaultValue.
                if (value == null)
                {
                    return DefaultValue;
                }
                else if (value is DockStatus)
                {
                    var item = (DockStatus)value;
                    // Failed and offline docks always show the default image, whatever their ports
                    // report.
                    if (item.State == StatusState.Abnormal)
                    {
                        return DefaultValue;
                    }

                    if (item is DockStatus dockStatus)
                    {
                        if (dockStatus.State == StatusState.Offline)
                        {
                            return DefaultValue;
                        }
                    }

                    // This query is deferred, so every Any and Count below enumerates it again.
                    // Null Ports throws inside Where; the catch turns that into DefaultValue.
                    var portItems = item.Ports.Where(item => item.PortType == PortType);

                    // True when at least one port of this type is connected.
                    var ConnectPortsCount = portItems.Any(item => item.IsConnected);

                    // True when at least one port of this type is disabled.
                    var Disabled_Count = portItems.Any(item => !item.IsEnabled);

                    /*1.兩個(含兩個)以上DP連接埠，若其中一個為"連接(不可使用)"或"未連接(不可使用)"，則該區塊顯示可使用，僅該顯示不可使用的連接埠顯示已封堵。 
                     *2.做法如下：
                        (1)先將同一區塊內的DP連接埠進行統計
                        (2)統計是否有連接埠是連接
                        (3)統計是否有連接埠是不可使用
                        (4)將該區塊的該顯示不可使用的連接埠顯示為封堵
                        (5)將該區塊的其他顯示可使用的連接埠顯示為連接、未連接
                        (6)狀態如下
                           (6.1)該區塊if all  端口狀態為連接and無不可使用，則該區塊顯示可使用，端口是連接
                           (6.2)該區塊if all  端口狀態為未連接and無不可使用，則該區塊顯示可使用，端口是 未連接
                           (6.3)該區塊if all  端口狀態為由連接and已連接，則該區塊顯示可使用、不可使用，其中不可使用的連接埠顯示已封堵
                           (6.4)該區塊if all  端口狀態為由未連接and已連接，則該區塊顯示可使用、不可使用，其中不可使用的連接埠顯示已封堵
                     */
                    if (ConnectPortsCount && !Disabled_Count)
                    {
                        if (PortType == PortType.Ethernet)
                        {
                            // Timeout is checked before CertFail, so a group holding both shows
                            // the timeout image. Both apply only when something is connected and
                            // nothing is disabled.
                            var TimeOutPorts = portItems.Any(item => !string.IsNullOrEmpty(item.SubType) && item.SubType == EthernetFailType.Timeout.ToString());

                            var CertFailPorts = portItems.Any(item => !string.IsNullOrEmpty(item.SubType) && item.SubType == EthernetFailType.CertFail.ToString());

                            if (TimeOutPorts)
                            {
                                return EthernetTimeoutValue;
                            }
                            else if (CertFailPorts)
                            {
                                return EthernetCertFailValue;
                            }
                        }

                        // Only this result and the mixed-active one go through
                        // ImageofUIHandler.GetImagePath. Every other branch returns the stored
                        // string.
                        return ImageofUIHandler.GetImagePath(ActiveValue); // Available and Connected
                    }
                    else if (!ConnectPortsCount && Disabled_Count)
                    {
                        // Nothing is connected and something is disabled. One port, or all ports
                        // disabled, shows DisabledValue. A mix of enabled and disabled ports shows
                        // MixDisabledValue.
                        if (portItems.Count() == 1)
                        {
                            return DisabledValue;
                        }
                        else if (portItems.Any(item => item.IsEnabled))
                        {
                            return MixDisabledValue;
                        }
                        else
                        {
                            return DisabledValue;
                        }
                    }
                    else if (!ConnectPortsCount && !Disabled_Count)
                    {
                        // Also reached when the dock has no ports of this type, since Any is false
                        // on an empty sequence.
                        return DefaultValue;
                    }
                    else if (ConnectPortsCount && Disabled_Count)
                    {
                        return ImageofUIHandler.GetImagePath(MixActiveValue);//Connect and Block of port type
                    }
                }

                return DefaultValue;
            }
            catch (Exception e)
            {
                // Any exception shows the default image instead of reaching the binding.
                return DefaultValue;
            }
            
        }

        /// <summary>
        /// dock port 轉換為 csv 控制字串
        /// </summary>
        public static string ConverToCSVFile(Dock? _dock, PortType portType)
        {
            //預設值
            string _CanbeUsed = "All";
            string _Mix_PartialUsedPartialNotUsed = "Partial";
            string _NotUsed = "No";

            // Audio and Ethernet report only Yes or No. Other types report All, Partial or No.
            if (portType == PortType.Audio || portType == PortType.Ethernet)
            {
                _CanbeUsed = "Yes";
                _Mix_PartialUsedPartialNotUsed = "No";
                _NotUsed = "No";
            }

            //如果是空的
            if (_dock == null)
            {
                // A missing dock, status or port list returns the same value as when every port is
                // disabled.
                return _CanbeUsed;
            }

            if (_dock.Status == null)
            {
                return _CanbeUsed;
            }

            if(_dock.Status.Ports == null || _dock.Status.Ports.Count == 0)
            {
                return _CanbeUsed;
            }

            try
            {
                var item = _dock.Status;
                var portItems = item.Ports.Where(item => item.PortType == portType).ToList();
                int AllPortCount = portItems.Count;

                int DisabledAllPortCount = portItems.Count(d => !d.IsEnabled);

                // Zero ports of this type also lands here, since 0 == 0. Example: 3 ports with 1
                // disabled give "Partial" ("No" for Audio or Ethernet), 0 disabled give "No", and
                // 3 disabled give "All".
                if (AllPortCount == DisabledAllPortCount)
                {
                    return _CanbeUsed;
                }

                if (DisabledAllPortCount == 0)
                {
                    return _NotUsed;
                }

                return _Mix_PartialUsedPartialNotUsed;
            }
            catch
            {
                // A failure gives an empty string, unlike the early returns.
                return "";
            }
        }

        /// <summary>
        /// One-way converter that always returns an empty string.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }

    /// <summary>
    /// Dock control payload: a session ID, a version that stays 0 unless set, and device entries.
    /// </summary>
    public class DockStatusControl
    {
        public DockStatusControl()
        {
            // Unix time in seconds, so controls built within the same second share a sessID.
            sessID = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            data = [];
        }
        /// <summary>
        /// Always adds exactly one DeviceData. With a null status it keeps its defaults: all
        /// numbers 0 and all lists empty.
        /// </summary>
        public DockStatusControl(DockStatus? dockStatus)
        {
            var _data = new DeviceData();
            data = [];
            sessID = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            data.Add(_data);

            if (dockStatus == null)
            {
                return;
            }

            // Enabled ports are written as 4 and disabled ones as 0. pwrSt is 0 only when the dock
            // is Online, otherwise 5.
            _data.dock.pwrButEn = 4;
            if (dockStatus.State == StatusState.InUse)
            {
                _data.dock.pwrSt = 0;
            }
            else
            {
                _data.dock.pwrSt = 5;
            }

            // Ports must not be null. USB-A, USB-C, HDMI and DP entries follow the order of
            // dockStatus.Ports. Subtype matching is case-sensitive, and other subtypes add
            // nothing.
            foreach (var port in dockStatus.Ports)
            {
                if (port.PortType == PortType.Usb)
                {
                    if (port.SubType == "A")
                    {
                        if (port.IsEnabled)
                        {
                            _data.usbas.Add(4);
                        }
                        else
                        {
                            _data.usbas.Add(0);
                        }
                    }
                    else if (port.SubType == "C")
                    {
                        if (port.IsEnabled)
                        {
                            _data.usbcs.Add(new UsbCInfo { st = 4 });
                        }
                        else
                        {
                            _data.usbcs.Add(new UsbCInfo { st = 0 });
                        }
                    }
                }

                if (port.PortType == PortType.Ethernet)
                {
                    if (port.IsEnabled)
                    {
                        // Replaces the list rather than appending to it, so only the last Ethernet
                        // port's state is kept.
                        _data.eths = [4];
                    }
                    else
                    {
                        _data.eths = [0];
                    }
                }

                if (port.PortType == PortType.Audio)
                {
                    // Written as 4 whatever IsEnabled says.
                    _data.audios = [4];
                }

                if (port.PortType == PortType.Display)
                {
                    if (port.SubType == "hdmi")
                    {
                        if (port.IsEnabled)
                        {
                            _data.hdmis.Add(4);
                        }
                        else
                        {
                            _data.hdmis.Add(0);
                        }
                    }
                    else if (port.SubType == "dp")
                    {
                        if (port.IsEnabled)
                        {
                            _data.dps.Add(4);
                        }
                        else
                        {
                            _data.dps.Add(0);
                        }
                    }
                }
            }
        }

        public string sessID { get; set; }
        public int ver { get; set; }
        public List<DeviceData> data { get; set; }

    }

    public class DeviceData
    {
        public DeviceData()
        {
            dock = new DockInfo();
            usbas = [];
            usbcs = [];
            eths = [];
            audios = [];
            hdmis = [];
            dps = [];
        }

        public int meshAddr { get; set; }
        public DockInfo dock { get; set; }
        public List<int> usbas { get; set; }
        public List<UsbCInfo> usbcs { get; set; }
        public List<int> eths { get; set; }
        public List<int> audios { get; set; }
        public List<int> hdmis { get; set; }
        public List<int> dps { get; set; }
    }

    public class DockInfo
    {
        public int pwrSt { get; set; }
        public int pwrButEn { get; set; }
    }

    public class UsbCInfo
    {
        public int st { get; set; }
    }
}
