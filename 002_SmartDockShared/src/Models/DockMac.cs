using Newtonsoft.Json;
using Realms;
using Serilog;
using SmartDockShared.Http.Response;

namespace SmartDockShared.Models
{
    /// <summary>
    /// Embedded: stored inside the owning object rather than as its own row. Values are set once
    /// from the payload and are read-only afterwards.
    /// </summary>
    public class DockMAC : EmbeddedObject
    {
        #region CONSTRUCTOR

        /// <summary>
        /// Realm needs this parameterless constructor to build stored objects. Preserve keeps it
        /// from being trimmed as unused.
        /// </summary>
        [Realms.Preserve]
        private DockMAC()
        {

        }

        internal DockMAC(DockMACData data)
        {
            Id = data.id;
            Name = data.name;
            MACAddress = data.mac;
        }

        #endregion
        #region PROPERTIES

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public string Id { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public string Name { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public string MACAddress { get; private set; }


        #endregion
    }
    public class DockStatus : EmbeddedObject,  System.IComparable
    {
        #region CONSTRUCTOR

        [Realms.Preserve]
        private DockStatus()
        {
        }

        /// <summary>
        /// Ports are appended in a fixed order: USB, HDMI, Ethernet, DP, then audio. A null list
        /// adds nothing.
        /// </summary>
        internal DockStatus(DockStatusData data) 
        {
            IsEnabled = data.isPowerOn;
            IsOnline = data.isOnline;
            IsConnected = data.isLinkedToHost;
            if (data.usbs != null)
            {
                foreach (DockStatusData.DockPortData _port in data.usbs)
                {
                    // USB and Ethernet take SubType from the payload. HDMI and DP share
                    // PortType.Display and differ only by the fixed SubType. Audio leaves SubType
                    // null.
                    this.Ports.Add(new DockPortStatus(PortType.Usb, _port) { SubType = _port.type });
                }
            }

            if (data.hdmis != null)
            {
                foreach (DockStatusData.DockPortData _port in data.hdmis) { this.Ports.Add(new DockPortStatus(PortType.Display, _port) { SubType = "hdmi" }); }
            }

            if (data.ethernets != null)
            {
                foreach (DockStatusData.DockPortData _port in data.ethernets) { this.Ports.Add(new DockPortStatus(PortType.Ethernet, _port) { SubType = _port.type }); }
            }

            if (data.dps != null)
            {
                foreach (DockStatusData.DockPortData _port in data.dps) { this.Ports.Add(new DockPortStatus(PortType.Display, _port) { SubType = "dp" }); }
            }

            if (data.audios != null)
            {
                foreach (DockStatusData.DockPortData _port in data.audios) { this.Ports.Add(new DockPortStatus(PortType.Audio, _port)); }
            }
        }

        #endregion
        #region PROPERTIES

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public bool IsEnabled { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public bool IsOnline { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Getter only: Realm supplies the list, so ports are added to it, never replaced.
        /// </summary>
        [Realms.Preserve]
        public IList<DockPortStatus> Ports { get; }

        
        /// <summary>
        /// Computed on every read from the three flags; nothing is stored for it.
        /// </summary>
        public StatusState State
        {
            get => this.GetStatusState();
        }

        #endregion
        #region PUBLIC METHODS

        /// <summary>
        /// Checks run in order. IsConnected matters only when online and powered, and IsEnabled
        /// only when online.
        /// </summary>
        public StatusState GetStatusState()
        {
            if (this.IsOnline && this.IsEnabled && this.IsConnected) { return StatusState.InUse; }
            if (this.IsOnline && this.IsEnabled && !this.IsConnected) { return StatusState.NotInUse; }
            if (this.IsOnline && !this.IsEnabled) { return StatusState.PowerOff; }
            if (!this.IsOnline) { return StatusState.Offline; }
            return StatusState.Abnormal;
        }

        #endregion
        #region IComparable

        /// <summary>
        /// Orders by IsConnected alone, with disconnected before connected. A null or
        /// non-DockStatus argument always makes this instance sort after it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            if (!(obj is DockStatus)) return 1;

            DockStatus dockStatus = (DockStatus)obj;

            return this.IsConnected.CompareTo(dockStatus.IsConnected) ;
        }

        #endregion
        #region CALLBACK (COMMON) FROM ABOVE
        /// <summary>
        /// On a stored object this must run inside a Realm write transaction.
        /// </summary>
        internal void Online_Set(bool data)
        {
            this.IsOnline = data;
        }
        #endregion
    }

    public class DockPortStatus : EmbeddedObject
    {
        #region CONSTRUCTOR

        [Realms.Preserve]
        private DockPortStatus()
        {

        }

        internal DockPortStatus(PortType portType, DockStatusData.DockPortData data) 
        {
            this.PortType = portType;
            this.Index = data.index;
            this.IsEnabled = data.isEnabled;
            this.IsConnected = data.isConnected;
        }

        #endregion
        public PortType PortType
        {
            // The enum is stored by member name, so renaming a PortType member breaks parsing of
            // existing rows. A null TypeName also throws.
            get { return (PortType)Enum.Parse(typeof(PortType), TypeName); }
            set { TypeName = value.ToString(); }
        }
        #region PROPERTIES

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        private string TypeName { get; set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public string SubType { get; set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public int Index { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public bool IsEnabled { get; private set; }

        [Realms.Preserve]
        [PropertyChanged.DoNotNotify]
        public bool IsConnected { get; private set; }

        #endregion
    }
}
