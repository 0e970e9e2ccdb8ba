namespace RestfulAPI_SimDatabase.ProtSense
{
    /// <summary>
    /// A USB vendor of VIDPIDMappingData.txt with its products.
    /// </summary>
    public class UsbVendor
    {
        public int VID { get; set; }
        public string Name { get; set; }
        public List<UsbProduct> Products { get; set; } = new List<UsbProduct>();
        /// <summary>
        /// PIDs key the products here. The list and the dictionary are separate collections, so a
        /// product appears in each only if it is added to each.
        /// </summary>
        public Dictionary<int, UsbProduct> ProductsDict { get; set; } = new Dictionary<int, UsbProduct>();
    }

    public class UsbProduct
    {
        public int PID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// USB base class codes, their labels and the colour each label is drawn with.
    /// </summary>
    public static class UsbClassData
    {
        /// <summary>
        /// Codes missing from this table, such as 0x04, give "Unknown" from GetClassName.
        /// </summary>
        private static readonly Dictionary<int, string> ClassNames = new Dictionary<int, string>()
        {
            { 0x00, "Defined at Interface level" },
            { 0x01, "Audio" },
            { 0x02, "Communications" },
            { 0x03, "Human Interface Device" },
            { 0x05, "Physical Interface Device" },
            { 0x06, "Imaging" },
            { 0x07, "Printer" },
            { 0x08, "Mass Storage" },
            { 0x09, "Hub" },
            { 0x0A, "CDC Data" },
            { 0x0B, "Chip/SmartCard" },
            { 0x0D, "Content Security" },
            { 0x0E, "Video" },
            { 0x0F, "Personal Healthcare" },
            { 0x10, "Audio/Video" },
            { 0x11, "Billboard" },
            { 0x12, "Type-C Bridge" },
            { 0x13, "Bulk Display" },
            { 0x14, "MCTCP over USB" },
            { 0x3C, "I3C" },
            { 0x58, "Xbox" },
            { 0xDC, "Diagnostic" },
            { 0xE0, "Wireless" },
            { 0xEF, "Miscellaneous Device" },
            { 0xFE, "Application Specific Interface" },
            { 0xFF, "Vendor Specific Class" },
        };

        /// <summary>
        /// This table is keyed by label, not code, so each key must match ClassNames text exactly.
        /// "Unknown" has no entry, so indexing it throws KeyNotFoundException; TryGetValue avoids
        /// that.
        /// </summary>
        public static Dictionary<string, string> ClassesColors { get; } = new Dictionary<string, string>()
        {
            { "Defined at Interface level", "#9E9E9E" },
            { "Audio", "#E91E63" },
            { "Communications", "#3F51B5" },
            { "Human Interface Device", "#4CAF50" },
            { "Physical Interface Device", "#8BC34A" },
            { "Imaging", "#FF9800" },
            { "Printer", "#795548" },
            { "Mass Storage", "#2196F3" },
            { "Hub", "#607D8B" },
            { "CDC Data", "#673AB7" },
            { "Chip/SmartCard", "#FFC107" },
            { "Content Security", "#F44336" },
            { "Video", "#9C27B0" },
            { "Personal Healthcare", "#00BCD4" },
            { "Audio/Video", "#CDDC39" },
            { "Billboard", "#FF5722" },
            { "Type-C Bridge", "#009688" },
            { "Bulk Display", "#03A9F4" },
            { "MCTCP over USB", "#AD1457" },
            { "I3C", "#6D4C41" },
            { "Xbox", "#2E7D32" },
            { "Diagnostic", "#EF6C00" },
            { "Wireless", "#1565C0" },
            { "Miscellaneous Device", "#757575" },
            { "Application Specific Interface", "#558B2F" },
            { "Vendor Specific Class", "#424242" },
        };

        public static string GetClassName(int cls)
        {
            // Any code not listed, negative ones included, gives "Unknown".
            return ClassNames.TryGetValue(cls, out string name) ? name : "Unknown";
        }
    }
}
