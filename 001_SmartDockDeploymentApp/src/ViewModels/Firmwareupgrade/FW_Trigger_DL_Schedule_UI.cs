using RestfulAPI_Server.Web.Services;

namespace SmartDockDeploymentApp.ViewModels.Firmwareupgrade
{ 
    public class Trigger_DL_Data
    {
        public string? Schedule_ID { get; set; }
        public string? UplinkGroupID { get; set; }
        public string? SiteID { get; set; }
    }

    /// <summary>
    /// Silent_Mode_On stays null until set. Each instance gets its own FW_Upgeade_UI1.
    /// </summary>
    public class Update_Limit_Class
    {
        public string? Schedule_ID;
        public string? UplinkGroupID;
        public string? SiteID;
        public bool? Silent_Mode_On = null;
        public FW_Upgeade_UI FW_Upgeade_UI1 = new FW_Upgeade_UI();
    }
}
