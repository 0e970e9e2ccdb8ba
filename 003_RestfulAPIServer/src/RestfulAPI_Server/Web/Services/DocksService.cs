using RestfulAPI_SimDatabase;
using ZallaTia.Models;
using System.Collections.Generic;

namespace RestfulAPI_Server.Web.Services;

public static class DocksService
{
    // 初始化 DocksService 类
    static DocksService()
    {
        Docks1 = new Docks()
        {
            code = 0,
            content = new List<Dock_Restful_API>()
            { new()
                {
                    bleMeshProfile = new BleMeshProfile()
                    {
                        appKeys = new List<string>(),
                        beginAddr = 101,
                        id = "289c06dc-e2fc-470e-9f30-e8c226fa08ae",
                        proxyFeature = false,
                        uuid = "806d1c00-fce2-6404-8b07-0000977f6d81"
                    },

                    deleted = false,
                    dockConfig = new DockConfig()
                    {
                        id = "289ebd11-8e3f-489d-b378-db0e916e21bb",
                        idleTimeInSec = 0
                    },
                    firmware = new Firmware_API()
                    {
                        id = "289bc072-b70c-4969-ade6-30a231a61e51",
                        name = "DUD8390R1",
                        version = "v4.1.98"
                    },

                    firmwareQueried = new FirmwareQueried()
                    {
                        id = "30c2553d-7ec4-4198-b8c9-83eb153bc7ed",
                        last = 1730274009,
                        firmlets = [
                            new Firmlet() { id = "30c2a307-74d9-488d-823a-373c2df4f4d5", name = "MCU", version = "4.1.2" },
                            new Firmlet() { id = "30c35dd1-f197-4a08-921c-f9131f29e89e", name = "VL108", version = "a1.06.08.45" },
                            new Firmlet() { id = "30c3887e-f31b-4cf6-b461-b2f1e9691cee", name = "VL822-Q8", version = "01D4" },
                            new Firmlet() { id = "30c3b38b-b118-4957-b8c2-7210d9620d32", name = "VL822-Q7", version = "11E4" },
                            new Firmlet() { id = "30c3dd8f-d7a8-4aee-a657-f4bf4ebb311a", name = "VL817", version = "0123" },
                            new Firmlet() { id = "30c408d5-adcb-4604-9eda-4c7fd95ef4cd", name = "RTD2188", version = "01" }
                        ],
                    },
                    groups = new List<Group_RestfulAPI>()
                    {
                        new()
                        {
                            id = "f9ebdf4e-ddb6-457d-ba96-95835b9de49e",
                            name = "App"
                        }
                    },
                    href = "/gdocks",
                    id = SimulationDatabase.Server_Data_DockNavi1?.DocksID?.FirstOrDefault(),

                    lastDockStatusDate = 1730281158,
                    lastDockStatusID = "d564b50c-9458-4078-bb8f-55bf221ff15e",
                    loc = new Loc_API()
                    {
                        type = "Point",
                        coordinates = new List<double>() { -1, -1}
                    },
                    locationID = "f9e765d0-a3c0-4b3b-b623-8b66398407c2",
                    macs = new List<Mac_API>()
                    {
                        new()  {
                            id = "289b49d8-e42d-4cda-a133-a39b7a451af3",
                            mac = "E2:FC:00:EF:C7:8B",
                            name = "IoT"
                        },
                        new()  {
                            id = "289b937f-5888-4663-9a13-e1271d74cf2f",
                            mac = "80:6D:97:7F:6D:81",
                            name = "Ethernet"
                        }
                    },
                    model = "DUD8390R1",
                    mqttCertID = null,
                    name = "SmartDock_6D81",
                    numAudios = 1,
                    numDPs = 2,
                    numEthernets = 1,
                    numHDMIs = 1,
                    numUSBTypeAs = 4,
                    numUSBTypeCs = 2,
                    serialNo = "K24-00181478",
                    siteID = "",
                    siteMqttCertID = "d8fd58bb-e2ed-4e6d-88db-ae5e810ff714",
                    uplinkGroupID = SimulationDatabase.Server_Data_DockNavi1?.UplinkGroup,
                    wifiAP = " ",
                    zoneID = null,
                }
            }
    };
    }

    // 公开属性，用于存储 Docks 对象
    public static Docks? Docks1 { get; set; }
}
