using RestfulAPI_SimDatabase;

namespace RestfulAPI_Server.Utils
{
    public class DockNaviKeyClass
    {
        public string id { get; set; }
        public string action { get; set; }
        public int deviceCapacity { get; set; }
        public string brandName { get; set; }
        public string ComputerID { get; set; }
        public long time { get; set; }
    }
    public class DockNaviKeyRecordClass : DockNaviKeyClass
    {
        public string status { get; set; }
        public int requestCapacity { get; set; }
        public long activeTime { get; set; }

        public DockNaviKeyRecordClass()
        {
            status = LicensKeyStatus.NotActivatedYet.ToString();
            requestCapacity = 0;
            activeTime = 0;
        }

        public DockNaviKeyRecordClass(DockNaviKeyClass dockNaviKeyClass)
        {
            id = dockNaviKeyClass.id;
            action = dockNaviKeyClass.action;
            deviceCapacity = dockNaviKeyClass.deviceCapacity;
            brandName = dockNaviKeyClass.brandName;
            time = dockNaviKeyClass.time;

            ComputerID = SimulationDatabase.ComputerID;
            status = LicensKeyStatus.NotActivatedYet.ToString();
        }

    }

}
