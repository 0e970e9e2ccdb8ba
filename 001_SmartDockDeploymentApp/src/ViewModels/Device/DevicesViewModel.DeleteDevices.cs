using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using SkiaSharp.Views.Maui;
using SmartDockShared;
using SmartDockShared.Models;
using System.Net;
using System.Net.Sockets;
using Timer = System.Timers.Timer;


namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {
        /// <summary>
        /// This is async void, so any exception is caught here rather than passed to the caller.
        /// </summary>
        private async void SystemTimerEventAsync(object boxObject)
        {
            try
            {
                // boxObject carries the (dockID, clienIP) pair of the dockconfs request.
                var (dockID, clienIP) = ((string, string))boxObject;
                var device = Devices.Where(dock_Ream => dock_Ream.Id == dockID).FirstOrDefault();
                if (device is not null)
                {
                    // The address is only replaced with a non-empty value that differs from the
                    // current one.
                    if (device.IPAddress != clienIP && string.IsNullOrEmpty(clienIP) == false)
                    {
                        device.UpdateData_IPAddressAsync(clienIP); // UI binding object => need to run at GUI thread.
                    }
                }

                if (device is not null)
                {
                    await device.UpdateData_ConnectStatusUIAsync(connectingString + "...100%");
                    SetDeviceConnectProgress(device.UUID, 100);
                }
            }
            catch (Exception ex)
            {

            }
        }

        private async Task DeleteDevices()
        {
            // While auto-rebinding is active, deletion is refused and a notice is raised instead.
            if (isAutoRebinding)
            {
                RebindNoticePopPageEvent?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (FilteredDevices == null
                || SmartDockShared.SmartDockSDK.Instance == null
                || SmartDockShared.SmartDockSDK.Instance.DockNaviSite == null)
                return;

            if (FilteredDevices.Any(item => item.BeSelectedToDelete == true) == false)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, "No devices selected", oKString);
                return;
            }

            var del = await Shell.Current.CurrentPage.DisplayAlert(noticeString, deleteDeviceNoticeString, oKString, cancelString);

            if (del == true)
            {
                // This flag stops a second delete from running at the same time and holds off page
                // refreshes until the finally block clears it.
                if (DontRefreshPages == true) return;
                DontRefreshPages = true;

                // MQTT interception stays locked for the whole deletion. The finally block below
                // releases it.
                MQTTnet.Samples.Server.Server_Simple_Samples.LockMQTTInterceptingAsync();

                try
                {
                    // Walking from the end keeps the indices still to visit valid if entries are
                    // removed from the list while the loop runs.
                    for (int i = FilteredDevices.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            if (FilteredDevices[i].BeSelectedToDelete == true)
                            {
                                // The UUID is captured first so the record cleanup below can still
                                // use it after the station has been reset and handed off for
                                // removal.
                                string uuid = FilteredDevices[i].UUID;
                                await Task.Delay(10);
                                await SmartDockShared.SmartDockSDK.Instance.Set_One_Device_Reset(FilteredDevices[i]);


                                // Removal is started without being awaited, so the loop moves on
                                // while it runs.
                                SmartDockShared.SmartDockSDK.Instance?.DockNaviSite?.StartRemoveDevicesAsync(new Dock[] { FilteredDevices[i] });

                                string upgroupID = "";
                                string deviceID = "";

                                // 1) Remove from RestfulAPI_Server.Web.Services.DocksService.Docks1.content 
                                // by checking d.bleMeshProfile.uuid == uuid
                                try
                                {
                                    // FirstOrDefault finds the first element that satisfies the condition, or null if none found
                                    var dock = RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?
                                                       .FirstOrDefault(d => d.bleMeshProfile?.uuid == uuid);

                                    // Without a matching record that has both an uplink group ID
                                    // and an ID, the rest of this station's cleanup is skipped,
                                    // including the delay at the end of the loop body.
                                    if (dock == null || string.IsNullOrWhiteSpace(dock.uplinkGroupID) || string.IsNullOrWhiteSpace(dock.id))
                                        continue;

                                    // These two IDs are the keys for steps 2 to 4.
                                    upgroupID = dock.uplinkGroupID;
                                    deviceID = dock.id;
                                }
                                catch { /* ignore */ }

                                try
                                {
                                    RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.RemoveAll(d =>
                                        d.bleMeshProfile?.uuid == uuid);
                                }
                                catch { /* ignore */ }

                                // 2) Remove SitemqttcertsService entities by entity ID == deviceID
                                try
                                {
                                    ZallaTia.Services.SitemqttcertsService.Sitemqttcertses?.RemoveEntityID(deviceID);
                                }
                                catch { /* ignore */ }

                                // 3) Remove from RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content
                                // by checking d.cmdEndpoint.Contains(upgroupID)
                                try
                                {
                                    RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content?.RemoveAll(d =>
                                        !string.IsNullOrEmpty(upgroupID) && d.cmdEndpoint?.Contains(upgroupID) == true);
                                }
                                catch { /* ignore */ }

                                // 4) Remove from ZallaTia.Services.DockconfsService.Dockconfses.content
                                // by checking d.dockID == deviceID
                                try 
                                {
                                    ZallaTia.Services.DockconfsService.Dockconfses?.content?.RemoveAll(d =>
                                        d.dockID == deviceID);
                                }
                                catch { /* ignore */ }
                            }
                        }
                        catch { continue; }

                        await Task.Delay(10);
                    }
                }
                catch { }
                finally
                {
                    MQTTnet.Samples.Server.Server_Simple_Samples.UnLockMQTTInterceptingAsync();
                    DontRefreshPages = false;
                    RefreshPageSwitcher(PageValueOfDevices);
                }

                try
                {
                    // Every stored record is wiped only when all visible stations were selected
                    // and the filter hides none of the devices.
                    if (FilteredDevices.All(item => item.BeSelectedToDelete == true)
                            && FilteredDevices.Count == Devices.Count)
                    {
                        SmartDockShared.SmartDockSDK.Instance?.DockNaviSite?.StartRemoveAllDevicesAsync();

                        try { RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.Clear(); } catch { }
                        try { ZallaTia.Services.SitemqttcertsService.Sitemqttcertses?.ClearAllContent(); } catch { }
                        try { RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content?.Clear(); } catch { }
                        try { ZallaTia.Services.DockconfsService.Dockconfses?.content?.Clear(); } catch { }
                    }
                }
                catch { }

                try
                {
                    // Records are checked for consistency first and then saved, so the saved
                    // endpoint data reflects the deletions.
                    SmartDockShared.SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();
                }
                catch { }
                try
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.Save_RestfulAPI_Endpoint();
                }
                catch { }
            }
        }




    }
}
