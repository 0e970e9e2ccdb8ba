using System;
using System.Collections.Generic;

namespace SmartDockDeploymentApp.Models
{
    /// <summary>
    /// A flat copy of a task with no change notification, built for publishing. Its lists are new
    /// instances, so later edits to the source task do not reach it.
    /// </summary>
    public class OSDTaskMQTTModel
    {
        public string ID { get; set; } = "";
        public string Version { get; set; } = "";
        public int Timetick { get; set; }

        public string MainTitle { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public List<string> TargetDeviceUUIDs { get; set; } = new List<string>();
        public int TaskTimeout { get; set; }

        public int OSD_Width { get; set; }
        public int OSD_Height { get; set; }
        public int OSD_LocationX { get; set; }
        public int OSD_LocationY { get; set; }
        public int OSD_Location { get; set; }

        public List<OSD_MQTT_Label> OSD_Labels { get; set; } = new List<OSD_MQTT_Label>();
        public List<OSD_MQTT_Image> OSD_Images { get; set; } = new List<OSD_MQTT_Image>();
        public List<OSD_MQTT_Button> OSD_Buttons { get; set; } = new List<OSD_MQTT_Button>();

        public OSDTaskMQTTModel() { }

        /// <summary>
        /// A null source returns early, leaving empty strings, zero numbers and empty lists.
        /// </summary>
        public OSDTaskMQTTModel(OSDTaskModel oSDTaskModel)
        {
            if (oSDTaskModel == null) return;

            ID = oSDTaskModel.ID;
            Version = oSDTaskModel.Version;
            Timetick = oSDTaskModel.Timetick;
            TaskTimeout = oSDTaskModel.TaskTimeout;
            
            // No size or position is taken from the source. Each one is sent as -1, and only
            // OSD_Location is copied.
            OSD_Width = -1;
            OSD_Height = -1;
            OSD_LocationX = -1;
            OSD_LocationY = -1;
            OSD_Location = oSDTaskModel.OSD_Location;

            MainTitle = oSDTaskModel.MainTitle;
            SubTitle = oSDTaskModel.SubTitle;

            // A null or empty source list gives an empty list here, never null.
            TargetDeviceUUIDs = new List<string>();
            if (oSDTaskModel.TargetDeviceUUIDs != null && oSDTaskModel.TargetDeviceUUIDs.Count > 0)
            {
                foreach (var uuid in oSDTaskModel.TargetDeviceUUIDs)
                {
                    TargetDeviceUUIDs.Add(uuid);
                }
            }

            OSD_Labels = new List<OSD_MQTT_Label>();
            if (oSDTaskModel.OSD_Labels != null && oSDTaskModel.OSD_Labels.Count > 0)
            {
                foreach (var label in oSDTaskModel.OSD_Labels)
                {
                    var mqttLabel = new OSD_MQTT_Label();
                    mqttLabel.IsVisible = label.IsVisible;
                    
                    // If it's the leaderboard, prepend the index number (e.g. "1. ")
                    if (oSDTaskModel.CurrentTemplateType == OSDTemplateType.Voting)
                    {
                        mqttLabel.Text = label.IndexText + label.Text;
                    }
                    else
                    {
                        mqttLabel.Text = label.Text;
                    }

                    mqttLabel.LocationX = -1;
                    mqttLabel.LocationY = -1;
                    OSD_Labels.Add(mqttLabel);
                }
            }

            OSD_Images = new List<OSD_MQTT_Image>();
            if (oSDTaskModel.OSD_Images != null && oSDTaskModel.OSD_Images.Count > 0)
            {
                foreach (var image in oSDTaskModel.OSD_Images)
                {
                    var mqttImage = new OSD_MQTT_Image();
                    mqttImage.IsVisible = image.IsVisible;
                    // The dock shows its built-in image by name, or fetches the app's image from URL.
                    mqttImage.ImageSourceMode = image.ImageSourceMode;
                    mqttImage.DockImageName = image.DockImageName;
                    mqttImage.URL = image.URL;
                    mqttImage.LocationX = -1;
                    mqttImage.LocationY = -1;
                    OSD_Images.Add(mqttImage);
                }
            }

            OSD_Buttons = new List<OSD_MQTT_Button>();
            if (oSDTaskModel.OSD_Buttons != null && oSDTaskModel.OSD_Buttons.Count > 0)
            {
                foreach (var btn in oSDTaskModel.OSD_Buttons)
                {
                    var mqttBtn = new OSD_MQTT_Button();
                    mqttBtn.IsVisible = btn.IsVisible;
                    mqttBtn.Text = btn.Text;
                    // The raw channel values are copied without the 0–255 clamp that ButtonColor
                    // applies.
                    mqttBtn.Color_R = btn.Color_R;
                    mqttBtn.Color_G = btn.Color_G;
                    mqttBtn.Color_B = btn.Color_B;
                    mqttBtn.LocationX = -1;
                    mqttBtn.LocationY = -1;
                    mqttBtn.Width = -1;
                    mqttBtn.Height = -1;
                    OSD_Buttons.Add(mqttBtn);
                }
            }

            if (TargetDeviceUUIDs == null) TargetDeviceUUIDs = new List<string>();
        }
    }

    /// <summary>
    /// Plain element types for the publish copy.
    /// </summary>
    public class OSD_MQTT_Label
    {
        public bool IsVisible { get; set; }
        public string Text { get; set; } = "";
        public int LocationX { get; set; }
        public int LocationY { get; set; }
    }

    public class OSD_MQTT_Image
    {
        public bool IsVisible { get; set; }
        public OSDImageSourceMode ImageSourceMode { get; set; }
        public string DockImageName { get; set; } = "";
        public string URL { get; set; } = "";
        public int LocationX { get; set; }
        public int LocationY { get; set; }
    }

    public class OSD_MQTT_Button
    {
        public bool IsVisible { get; set; }
        public string Text { get; set; } = "";
        public int Color_R { get; set; }
        public int Color_G { get; set; }
        public int Color_B { get; set; }
        public int LocationX { get; set; }
        public int LocationY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
