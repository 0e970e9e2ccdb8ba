namespace SmartDockShared.Models
{
    /// <summary>
    /// The dashboard's chart values of a set of docks, made by Dock.GetDocksDashboardData.
    /// </summary>
    public class DashboardOutputData
    {
        public float[] Values_PowerUseStatus { get; set; }
        public float[] Values_USBStatus { get; set; }
        public float[] Values_DisplayStatus { get; set; }
        public float[] Values_AudioStatus { get; set; }
        public float[] Values_EthernetStatus { get; set; }
        public float[] Values_FWInfoStatus { get; set; }
        public float[,] Values_USBClass { get; set; }
        public string[] CategoryLabels_USBClass { get; set; }
        public float[,] Values_Vendor { get; set; }
        public string[] CategoryLabels_Vendor { get; set; }
        public float[,] Values_VendorXCls { get; set; }
        public string[,] CategoryLabels_VendorXCls { get; set; }

        /// <summary>
        /// One USB device connected to a dock, as the USB list export writes it.
        /// </summary>
        public class ExportUSBConnectedDataClass
        {
            public string DeviceName { get; set; }
            public string Model { get; set; }
            public string SerialNo { get; set; }
            public string Port { get; set; }
            public string VendorID { get; set; }
            public string ProductID { get; set; }
            public string USBClass { get; set; }
            public string VendorName { get; set; }
            public string ProductName { get; set; }
        }
    }
}
