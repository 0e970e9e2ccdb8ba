using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using SmartDockShared;
using SmartDockShared.Models;


namespace SmartDockDeploymentApp.ViewModels.Device;

public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
{
    public async Task OnDeleteDevicesAsync(object sender, EventArgs e)
    {
        IsDeleteBtn1Visible = false;
        IsDeleteBtn2Visible = true;
        try
        {
            // While auto-rebinding is running, deletion is refused and only the notice is raised.
            if (isAutoRebinding)
            {
                if (RebindNoticePopPageEvent != null)
                    await RebindNoticePopPageEvent.Invoke(this, EventArgs.Empty);
                return;
            }

            if (FilteredDevices == null || SmartDockSDK.Instance == null || SmartDockSDK.Instance.DockNaviSite == null)
                return;

            var found_devs = FilteredDevices.ToList<Dock>();
            // Only devices in the filtered view are considered. A null selection counts as not
            // selected.
            var DevsToDelete = found_devs.Where(item => item.BeSelectedToDelete.HasValue && item.BeSelectedToDelete.Value).ToList<Dock>();
            int count = DevsToDelete.Count;

            // With nothing selected, the user is warned and no confirmation is asked.
            if (count == 0)
            {
                await Shell.Current.CurrentPage.DisplayAlert(warningString, "No devices selected", oKString);
                return;
            }

            bool choice = await Shell.Current.CurrentPage.DisplayAlert(noticeString, deleteDeviceNoticeString, oKString, cancelString);
            if (!choice) return;


            // The MQTT interception lock is taken before any store changes and released in the
            // finally block below, so the removals and resets happen while it is held.
            await MQTTnet.Samples.Server.Server_Simple_Samples.LockMQTTInterceptingAsync();

            // This flag stops a second call from repeating the work while one is still running.
            if (!DontRefreshPages)
            {
                DontRefreshPages = true;

                try
                {
                    // SiteID, UplinkGroupID and UUID are copied before the stores are cleared, so
                    // the resets below still have the values they need.
                    var devsInfo = DevsToDelete.Select(t => ( t.SiteID,  t.UplinkGroupID, t.UUID)).ToList();

                    // 区分推倒重来和部分删除
                    if (FilteredDevices.Count == Devices.Count && DevsToDelete.Count == Devices.Count)
                    {
                        // 推倒重来
                        // 先尝试触发业务逻辑的清理
                        SmartDockSDK.Instance.DockNaviSite.StartRemoveAllDevicesAsync();

                        // 清除 RAM 中所有对应的数据
                        try
                        {
                            // This branch runs only when every device is shown and every one is
                            // selected. Whole stores are cleared instead of filtered, and each
                            // clear has its own try so one failing store doesn't stop the rest.
                            RestfulAPI_Server.Web.Services.DocksService.Docks1?.content?.Clear();
                        }
                        catch { /* static may be null */ }

                        try
                        {
                            ZallaTia.Services.SitemqttcertsService.Sitemqttcertses?.ClearAllContent();
                        }
                        catch { /* static may be null */ }

                        try
                        {
                            RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content?.Clear();
                        }
                        catch { /* static may be null */ }

                        try
                        {
                            ZallaTia.Services.DockconfsService.Dockconfses?.content?.Clear();
                        }
                        catch { /* static may be null */ }
                    }
                    else
                    {
                        // 先发起业务层删除（保留异步清理）
                        SmartDockSDK.Instance.DockNaviSite.StartRemoveDevicesAsync(DevsToDelete.ToArray());

                        // 这里的字典集合用来非常高效的判断筛选对应软件模型
                        var uuidsToRemove = DevsToDelete.Select(d => d.UUID).ToHashSet();

                        // 要把找出的ID在其他地方使用下
                        var idsToRemove = new List<string>();
                        // The IDs are collected before RemoveAll, because the removed docks can't
                        // be looked up afterwards. If Docks1 has no content, these lists stay
                        // empty and the later removals do nothing.
                        var uplinkGroupsToRemove = new List<string>();

                        if (RestfulAPI_Server.Web.Services.DocksService.Docks1?.content != null)
                        {
                            // 获取待删除的 ID
                            var docksToRemove = RestfulAPI_Server.Web.Services.DocksService.Docks1.content
                                .Where(d => d.bleMeshProfile?.uuid != null && uuidsToRemove.Contains(d.bleMeshProfile.uuid))
                                .ToList();

                            // 收集关联ID
                            foreach (var dock in docksToRemove)
                            {
                                if (!string.IsNullOrWhiteSpace(dock.id))
                                    idsToRemove.Add(dock.id);
                                // Blank IDs are skipped because an empty group ID would make every
                                // cmdEndpoint match in the Contains test below.
                                if (!string.IsNullOrWhiteSpace(dock.uplinkGroupID))
                                    uplinkGroupsToRemove.Add(dock.uplinkGroupID);
                            }

                            // 删除 Docks
                            RestfulAPI_Server.Web.Services.DocksService.Docks1.content
                                .RemoveAll(d => d.bleMeshProfile?.uuid != null && uuidsToRemove.Contains(d.bleMeshProfile.uuid));
                        }

                        // 删除 Sitemqttcertses
                        if (ZallaTia.Services.SitemqttcertsService.Sitemqttcertses != null)
                        {
                            foreach (var eid in idsToRemove)
                            {
                                try
                                {
                                    ZallaTia.Services.SitemqttcertsService.Sitemqttcertses.RemoveEntityID(eid);
                                }
                                catch { /* 忽略单条删除异常 */ }
                            }
                        }

                        // 删除 Mqttinfo
                        if (RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content != null && uplinkGroupsToRemove.Count > 0)
                        {
                            // Any Mqttinfo entry whose cmdEndpoint contains a removed uplink group
                            // ID as a substring is dropped.
                            RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content
                                .RemoveAll(info => info.cmdEndpoint != null &&
                                                   uplinkGroupsToRemove.Any(gid => info.cmdEndpoint.Contains(gid)));
                        }

                        //滞后删除 Dockconfs 以免容器清除后对应的Dock容器无法找回用于删除检索
                        if (ZallaTia.Services.DockconfsService.Dockconfses?.content != null && idsToRemove.Count > 0)
                        {
                            ZallaTia.Services.DockconfsService.Dockconfses.content
                                .RemoveAll(conf => idsToRemove.Contains(conf.dockID));
                        }
                    }

                    // The resets run concurrently. Each failure is swallowed, so one dock that
                    // doesn't respond neither stops the others nor faults the await.
                    var dev_reset_task = Task.WhenAll(devsInfo.Select(async data =>
                    {
                        try
                        {
                            await SmartDockSDK.Instance.Set_One_Device_Reset(data.SiteID, data.UplinkGroupID);
                        }
                        catch (Exception)
                        {
                            /* 忽略单条异常 */
                        }
                    }));

                    await dev_reset_task;  // 等待所有任务
                }
                catch (Exception)
                {
                }
                finally
                {
                    await MQTTnet.Samples.Server.Server_Simple_Samples.UnLockMQTTInterceptingAsync();
                    // The flag is reset even after a failure, so later deletions aren't skipped by
                    // the check above.
                    DontRefreshPages = false;

                    // 刷新界面
                    RefreshPageSwitcher(PageValueOfDevices);
                }

                // These steps run after the lock is released and the page is refreshed. Their
                // failures are ignored.
                try
                {
        // 确保逻辑和数据库/内存模型达成一致
        SmartDockSDK.Instance.DockNaviSite.Check_Restful_and_Realm_Data_Correct();
                }
                catch { }

                try
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.Save_RestfulAPI_Endpoint();
                }
                catch { }
            }
            else
            {
                // Another deletion is running: give back the lock taken above.
                await MQTTnet.Samples.Server.Server_Simple_Samples.UnLockMQTTInterceptingAsync();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsDeleteBtn1Visible = true;
            IsDeleteBtn2Visible = false;
        }
    }
}
