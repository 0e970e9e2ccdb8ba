using PropertyChanged;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SmartDockShared.Models
{
    public partial class Dock : RealmObject
    {
        /// <summary>
        /// Primary key of the Realm object. Realm rejects a change to it once the dock is managed,
        /// so set it only before the object is added.
        /// </summary>
        [PrimaryKey]
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string Id { get; internal set; }

        // Dock的名稱
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string Name { get; private set; }

        // Dock的型號
        public DeviceModel Model
        {
            // Goes through the helper's result as an enum name. Any ModelName the helper cannot
            // map reads as DeviceModel.Unknown instead of throwing.
            get
            {
                try
                {
                    if (Enum.TryParse(DeviceModelHelper.Get_DeviceModel_From_String(ModelName).ToString(), out DeviceModel model) == false)
                    {
                        return DeviceModel.Unknown;
                    }
                    else
                    {
                        return model;
                    }
                }
                catch
                {
                    // The helper throws on a null or unknown name.
                    return DeviceModel.Unknown;
                }
            }
            // Stores the enum name, e.g. DeviceModel.Unknown is kept as "Unknown". Model itself is
            // never stored apart from ModelName.
            private set => ModelName = value.ToString();
        }

        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string ModelName { get; set; }

        // Dock的BLE Mesh UUID
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string UUID { get; private set; }

        // Dock的Serial No.
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string SerialNo { get; private set; }

        // 預設的Dock的MAC位址(IoT)
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string MACAddress { get; private set; }

        // Dock的MAC位址清單(IoT/Ethernet)
        public IList<DockMAC> MACAddresses { get; }

        // Dock的證書 ID
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string CertId { get; set; }

        // Dock的WIFI AP
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string WifiAP { get; set; }

        // Dock的最後狀態ID = IMPORTATNT!!
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        internal string LastStatusId { get; set; }

        // Dock的狀態
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public DockStatus Status { get; private set; }

        // Dock的韌體版本
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string FirmwareVersion { get; private set; }

        // Dock的當前韌體版本
        [Ignored]
        public string CurrentFirmwareVersion
        {
            get
            {
                // Takes the first firmware of the owning site whose firmwarelets match this dock's
                // exactly by name and version, in any order. With no match, the reported
                // FirmwareVersion is returned. Parent.First() throws if the dock belongs to no
                // site.
                var fw = Parent.First().Firmwares.ToList().
                           Where(item =>
                           {
                               // Both lists are copied, so the sorts below never reorder the Realm
                               // lists.
                               var local_list = item.Firmwarelets.ToList();
                               var dock_list = this.Firmwarelets.ToList();

                               // Counts must be equal, so a site firmware with an extra or missing
                               // part never matches, even when the shared parts agree.
                               if (local_list.Count != dock_list.Count)
                               {
                                   return false;
                               }
                               // Sorting both by name lets a site list {B 2, A 1} match a dock
                               // list {A 1, B 2}.
                               local_list.Sort((x, y) => x.Name.CompareTo(y.Name));
                               dock_list.Sort((x, y) => x.Name.CompareTo(y.Name));

                               for (int i = 0; i < local_list.Count; i++)
                               {
                                   if (local_list[i].Name != dock_list[i].Name || local_list[i].Version != dock_list[i].Version)
                                   {
                                       return false;
                                   }
                               }
                               return true;
                           }).
                           FirstOrDefault();
                return fw?.Version ?? FirmwareVersion;
            }
        }

        // Dock的韌體組成
        public IList<Firmwarelet> Firmwarelets { get; }

        // Dock的群組
        [DoNotNotify]
        public Group Group { get; set; } = new Group();

        // Dock的座標
        public IList<double> Coordinates { get; }
        // Dock的緯度
        [Ignored]
        public double Latitude
        {
            // Throws if Coordinates is empty.
            get => Coordinates[0];
        }
        // Dock的經度
        [Ignored]
        public double Longitude
        {
            get => Coordinates[1];
        }

        // Dock的MCU MAC位址(回傳MCU IoT的MAC位址或MAC)
        [Ignored]
        public string MCUMACAddress
        {
            // Prefers the MAC list entry named "IoT" and falls back to MACAddress when there is
            // none.
            get => MACAddresses.FirstOrDefault(item => item.Name == "IoT")?.MACAddress ?? MACAddress;
        }

        // Dock的Ethernet MAC位址
        [Ignored]
        public string EthernetMAC
        {
            // Returns an empty string, not null, when no "Ethernet" entry exists.
            get => MACAddresses?.FirstOrDefault(m => m.Name == "Ethernet")?.MACAddress ?? "";
        }
        // 該Dock所屬的Site
        [Backlink(nameof(Site.Docks))]
        public IQueryable<Site> Parent { get; }

        [DoNotNotify]
        public Location Location { get; internal set; }

        [DoNotNotify]
        public Uplink Uplink { get; internal set; }

        /// <summary>
        /// True here means offline. The update methods pass the negated flag to Status.Online_Set,
        /// and a new dock starts as true, matching the "Offline" text below.
        /// </summary>
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public bool? MQTTStatus { get; private set; } = true;

        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string ConnectStatusUI { get; set; } = "Offline";

        [DoNotNotify]
        public string CustomUpgradeStatus { get; set; } = "";
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string MQTTClientID { get; private set; }
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public bool? BeSelectedToDelete { get; set; } = false;
        [DoNotNotify]
        public bool? BeSelectedToLog { get; set; } = false;
        [DoNotNotify]
        public bool? InUse { get; set; }
        // Dock的IP
        [DoNotNotify] // Realm的初始化過程中Name會被設一次，讓Fody不用偵測要通知，所以設定DoNotNotify
        public string IPAddress { get; set; }

        #region Ver.
        // Dock的韌體MCU Main 版本
        [DoNotNotify]
        public string FirmwareMainVer { get; set; }

        // Dock Ver Name
        [DoNotNotify]
        public string FirmwareVerName { get; set; }

        // Dock的韌體MCU 版本
        [DoNotNotify]
        public string MCU_FWVersion { get; set; }
        // Dock的韌體Display 版本
        [DoNotNotify]
        public string Display_FWVersion { get; set; }
        // Dock的韌體PD 版本
        [DoNotNotify]
        public string PD_FWVersion { get; set; }
        // Dock的韌體USBHub1 版本
        [DoNotNotify]
        public string USBHub1_FWVersion { get; set; }
        // Dock的韌體USBHub2 版本
        [DoNotNotify]
        public string USBHub2_FWVersion { get; set; }
        // Dock的韌體USBHub3 版本
        [DoNotNotify]
        public string USBHub3_FWVersion { get; set; }
        #endregion

        // Dock的UplinkGroupID
        [DoNotNotify]
        public string UplinkGroupID { get; set; }

        //隸屬的SiteID
        [DoNotNotify]
        public string SiteID { get; set; }

        //佈建時間
        [DoNotNotify]
        public long ProvisionTime { get; set; }

        [DoNotNotify]
        public bool HasBeenConnect { get; set; }

        [DoNotNotify]
        public int RetryProvisionTimes { get; set; }
        //儲存圖片的所在
        [DoNotNotify]
        public string Img_Btn_View_IMG { get; set; }

    }
}
