using System.Buffers.Text;
using System.Net.NetworkInformation;
using Microsoft.Maui.Devices.Sensors;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace SmartDockDeploymentApp.Utils
{
    /// <summary>
    /// Only Selected raises change notifications.
    /// </summary>
    public class Custom_IP2 : ObservableObject
    {
        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            set { SetProperty(ref _selected, value); }
        }

        public string IP {  get; set; }
        public IPAddress IPAddress { get; set; }

        public int NetworkIdentifier { get; set; }
        public int NetworkPrefix { get; set; }
        public int Subnet { get; set; }
        public int HostID_Range_1 { get; set; }
        public int HostID_Range_2 { get; set; }

        /// <summary>
        /// The count includes both ends: HostID_Range_1 = 1 and HostID_Range_2 = 254 give 254.
        /// </summary>
        public int ThisIPQuantity
        {
            get {
                return HostID_Range_2 - HostID_Range_1 + 1;
            }
        }

        /// <summary>
        /// Static, so every instance shares it.
        /// </summary>
        public static int IP_Counter { get; set; }
        public static int AllIPQuantity { get; set; }

        public string InterfaceID { get; set; }
    }
}
