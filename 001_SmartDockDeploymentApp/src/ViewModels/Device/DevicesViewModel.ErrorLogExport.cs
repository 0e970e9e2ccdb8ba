using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;




using SmartDockShared.Models;


using SmartDockShared;
using System.Net;

using CommunityToolkit.Mvvm.Input;
using SmartDockShared.Models;

using Microsoft.Maui.ApplicationModel.Communication;
using SmartDockDeploymentApp.Utils;
using System;
using System.Net.NetworkInformation;
using SmartDockShared.Models;
using System.Security.Cryptography;
using System.IO;
using SmartDockDeploymentApp.Utils;


using Device = SmartDockShared.Models.Dock;
using Microsoft.Maui.Controls.Xaml;
using SmartDockShared.Models;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel : AuthorizedBaseViewModel, IQueryAttributable
    {


        [ObservableProperty]
        public partial bool IsErrorLogBtn1Visible { get; set; } = true;
        [ObservableProperty]
        public partial bool IsErrorLogBtn2Visible { get; set; } = false;

        private enum TopProgressPhase
        {
            None,
            Restart,
            Bind,
            WaitConnect,
            Scan,
            Write,
            Reconnect
        }




        [RelayCommand]
        private async Task ExportErrorLog()
        {
            // These two flags swap the export buttons while the export runs. The finally block
            // swaps them back.
            IsErrorLogBtn1Visible = false;
            IsErrorLogBtn2Visible = true;

            string str = "";
            string folderFullPath = "";

            try
            {
                // Any exception not caught per device is added to the collected failures so the
                // finally block still closes the popup, zips the folder and shows them.
                try
                {
                    if (isAutoRebinding)
                    {
                        if (RebindNoticePopPageEvent != null)
                        {
                            await RebindNoticePopPageEvent.Invoke(this, EventArgs.Empty);
                        }
                        return;
                    }

                    // Returns only when the dock list exists and is empty.
                    if (SmartDockSDK.Instance?.DockNaviSite?.Docks?.Count == 0)
                        return;

                    // Only devices that are selected, have MQTTStatus false and whose model has an
                    // error log are exported.
                    var errorLogDocks = SmartDockSDK.Instance.DockNaviSite.Docks
                        .Where(d => d.BeSelectedToDelete.Value
                                 && !d.MQTTStatus.Value
                                 && DeviceModelHelper.IsHasErrorLog(d.ModelName))
                        .ToList();
              

                    if (errorLogDocks == null || errorLogDocks.Count <= 0)
                    {
                        if (NetworkDiagnosticHelper.HasLog() || NetworkRecoveryLog.HasLog())
                        {
                            bool r = await Shell.Current.CurrentPage.DisplayAlert(noticeString, "No devices selected. Export the network diagnostic log only?", oKString, cancelString);
                            if (!r)
                                return;
                        }
                        else
                        {
                            await Shell.Current.CurrentPage.DisplayAlert(warningString, selectOneDeviceString, oKString);
                            return;
                        }
                    }
             

                    string folderResultPath = "";
                    await MainThread.InvokeOnMainThreadAsync(async () => { folderResultPath = await CrossPlatformFilePicker.PickFolderAsync(); });


                    if (string.IsNullOrWhiteSpace(folderResultPath))
                        return;


                    string desktopFullPath = folderResultPath;
                    // The folder name carries the time to the second, so two exports within one
                    // second use the same folder.
                    folderFullPath = Path.Combine(desktopFullPath, AppInfo.Current.Name + " Log " + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss"));
                    Directory.CreateDirectory(folderFullPath);

                    NetworkDiagnosticHelper.CopyToFolder(folderFullPath);
              
                    NetworkRecoveryLog.CopyToFolder(folderFullPath);
                    NetworkDiagnosticHelper.CopyDebugLogToFolder(folderFullPath);
               

                    // With no qualifying devices, this point is reached only after the user agreed
                    // to export the network logs alone, so the folder is zipped and reported here.
                    if (errorLogDocks.Count ==0)
                    {
                        await Shell.Current.CurrentPage.DisplayAlert(
                        $"{saveString} {successfulString}",
                        exportSuccessMessageString + ZipLogFolder(folderFullPath),
                        oKString
                        );
                        return;
                    }



              
                    // The progress popup opened here is closed in the finally block.
                    ErrorlogPopPageEvent?.Invoke(this, EventArgs.Empty);
                    await Task.Delay(1000);

                    for (int index = 0; index < errorLogDocks.Count; index++)
                    {
                        // 1-based for display, e.g. "Processing Device (1 of 3)" for index 0.
                        DeviceProgressText = $"Processing Device ({index + 1} of {errorLogDocks.Count})";

                        string filePath = "";
                        // Create file
                        try
                        {
                            string modelName = errorLogDocks[index].ModelName;
                            string serial = errorLogDocks[index].SerialNo;
                            string fileName = modelName + "_" + serial + ".csv";
                            filePath = Path.Combine(folderFullPath, fileName);
                            // Truncates any existing file before the header is written. Two
                            // devices with the same model and serial would share one file.
                            File.WriteAllText(filePath, "");
                            File.AppendAllText(filePath, "Time stamp(ms),Error code,Module ID,Information" + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            // The device is skipped. Its failure is reported only when both model
                            // name and serial are non-null.
                            if (errorLogDocks[index].ModelName != null && errorLogDocks[index].SerialNo != null)
                                str += $"{errorLogDocks[index].ModelName}, {errorLogDocks[index].SerialNo}, {ex.Message}{Environment.NewLine}";


                            continue;
                        }



                        // Write data
                        try
                        {
                       
                            int errorCount = await ErrorLogHelper.GetDockErrorLogCount(errorLogDocks[index].IPAddress);

                            // A count of zero or less leaves the file with only the header row.
                            if (errorCount > 0)
                            {
                                for (int j = 0; j < errorCount; j++)
                                {
                                    LogProgressText = $"Writing Log Entry: {j + 1} / {errorCount}";
                               
                                    // The device exposes one entry at a time: select index j,
                                    // pause, then read that entry. Reading without selecting would
                                    // not follow j.
                                    await ErrorLogHelper.SetDockErrorLogIndex(errorLogDocks[index].IPAddress, j);
                                    await Task.Delay(50);
                                    string error = await ErrorLogHelper.GetDockErrorLog(errorLogDocks[index].IPAddress);

                                    uint Timestemp;
                                    string TimestempStr;
                                    string ErorrMsg;
                                    string Module;
                                    string InferMsg;
                                    string Line;


                                    Timestemp = ErrorLogHelper.GetTimestemp(error);
                                    TimestempStr = Timestemp.ToString();
                                    ErorrMsg = ErrorLogHelper.GetErorrMsg(error);
                                    Module = ErrorLogHelper.GetModule(error);
                                    InferMsg = ErrorLogHelper.GetInformation(error);
                                    Line = ErrorLogHelper.LineofLog(TimestempStr, ErorrMsg, Module, InferMsg);



                                    // Write a line
                                    File.AppendAllText(filePath, Line + Environment.NewLine);
                                    await Task.Delay(20);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A read failure leaves the partly written CSV in the folder and moves
                            // on to the next device.
                            str += $"{errorLogDocks[index].ModelName}, {errorLogDocks[index].SerialNo}, {ex.Message}{Environment.NewLine}";
                            continue;

                        }


                   





                    }
                }
                catch (Exception ex)
                {
                    str += ex.Message + Environment.NewLine;
                }
            }
            finally
            {
                ErrorlogClosePageEvent?.Invoke(this, EventArgs.Empty);

                // This finally block runs on every exit, including the early returns before a
                // folder is chosen, so folderFullPath can still be "" here.
                ZipLogFolder(folderFullPath);

                // str holds one "model, serial, message" line per failed device, and the message of an
                // error that stopped the export.
                if (!string.IsNullOrEmpty(str))
                {
                    await Shell.Current.CurrentPage.DisplayAlert(warningString, str, oKString);
                }

                IsErrorLogBtn1Visible = true;
                IsErrorLogBtn2Visible = false;
            }


        }
    }
}
