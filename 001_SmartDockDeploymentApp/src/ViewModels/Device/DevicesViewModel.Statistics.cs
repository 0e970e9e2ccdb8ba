using System;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using RestfulAPI_SimDatabase;
using SmartDockShared.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Maui.Alerts;
using System.Linq;
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using SmartDockShared;
using Microsoft.Maui.Graphics;
using System.Net.Mail;
using CommunityToolkit.Maui.Views;
using DockApp.Utils;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using SmartDockShared.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;
using RestfulAPI_Server;
using RestfulAPI_Server.Utils;

namespace SmartDockDeploymentApp.ViewModels.Device
{
    public partial class DevicesViewModel:AuthorizedBaseViewModel, IQueryAttributable
    {
        public async Task InitialFWUpdateTimes()
        {
            // A null list means there is nothing to fill. Returning here also skips the clear and
            // leaves all labels unchanged.
            if (FWUpdateTimes == null)
                return;

            // The list is rebuilt from scratch, so calling this again does not add the same tasks
            // twice.
            FWUpdateTimes?.Clear();

            // With no filtered tasks, the list stays empty and the summary labels keep their
            // previous text.
            if (Task_FW_UpdatesFilter == null || Task_FW_UpdatesFilter.Count == 0)
                return;

            int ct = 0;
            int savingSeconds = 0;
            int i = 0;
            foreach(var task in Task_FW_UpdatesFilter) { 
                if(task.FW_Upgeade_UI_List != null && task.FW_Upgeade_UI_List.Count > 0) {
                    // The model comes from the first entry only. A task with a blank model adds
                    // nothing to any count.
                    var modelName = task.FW_Upgeade_UI_List[0].Model;
                    if(!string.IsNullOrWhiteSpace(modelName)) {
                        // An entry counts only when its Status equals SuccessWord exactly.
                        List<FW_Upgeade_UI> l = task.FW_Upgeade_UI_List.Where(x => x.Status != null && x.Status == FW_Upgeade_UI.SuccessWord).ToList();
                        if(l == null)
                            l = new List<FW_Upgeade_UI>();
                        
                        int suc_No = l.Count;
                        ct = ct + suc_No;
                        // Saved time is the per-model duration times the number of successes. For
                        // example, 600 s × 3 = 1800 s.
                        savingSeconds = savingSeconds + DeviceModelHelper.FWUpdateDuration(modelName) * suc_No;
                        // Tasks that share a model are merged into one row, so each model appears
                        // once.
                        var FWUpgradeTimes = FWUpdateTimes.FirstOrDefault(item => item.Model != null && item.Model == modelName);
                        if(FWUpgradeTimes == null)
                        {
                            FWUpgradeTimes = new FWUpdateTimesClass();
                            FWUpgradeTimes.Model = modelName;
                            FWUpgradeTimes.Times = suc_No;
                            FWUpdateTimes.Add(FWUpgradeTimes);
                        }else
                        {
                            FWUpgradeTimes.Times = FWUpgradeTimes.Times + suc_No;
                        }
                    }
                }
            }

            if(FWUpdateTimes != null && FWUpdateTimes.Count > 0)
            {
                // Row numbers are 1-based and are reassigned after the rows are built.
                for(int j = 0; j < FWUpdateTimes.Count; j++)
                {
                    FWUpdateTimes[j].No = j + 1;
                }
            }


            this.FwUpdateTime = $"Firmware upgrade {ct} times";

            // This is float division, so 1800 s gives 0.5 h and selects the minutes branch.
            float savingHours = savingSeconds / 3600f;

            if(savingHours <= 0)
            {
                SavingHours = "Time saving - - hours";
            }
            else if(savingHours < 1)
            {
                SavingHours = "Time saving " + savingSeconds / 60 + " Minutes";
            }
            else
            {
                // This is integer division, so 5400 s shows as "1 hours".
                SavingHours = "Time saving " + savingSeconds / 3600 + " hours";
            }
            
            i = 1000;
            EnergySavedTime = "Energy saved " + i + " Kilowatt-hour";
            
            try
            {
                // With wage 40 and 0.5 h: 20 + 0.35 × 1000 = 370.
                float moneySaved = (float)Convert.ToDouble(ITHourlyWage, CultureInfo.InvariantCulture) * savingHours;
                float energyCost = (float)Convert.ToDouble(EnergyCostPK, CultureInfo.InvariantCulture) * i;
                float moneySavedTotal = moneySaved + energyCost;
                MoneySaved = "Money saved " + moneySavedTotal.ToString("0") + " US dollar";
            }
            catch(Exception)
            {
                MoneySaved = "Money saved -- US dollar.";
            }
            
            await Task.CompletedTask;
        }

        [RelayCommand]
        public async Task FWUpdateTimesAsync()
        {
            if (FWUpdateTimesPopPageEvent != null)
                await FWUpdateTimesPopPageEvent.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        public async Task EnergySavedInfoAsync()
        {
            // The popup sets MoneySavedPageOK to true to keep the edits. Any other close restores
            // the values captured here.
            MoneySavedPageOK = false;
            var ITHourlyWageBackup = ITHourlyWage;
            var EnergyCostPKBackup = EnergyCostPK;

            // Blank fields are restored as 40 and 0.35, so cancelling on empty fields still leaves
            // parseable values.
            if(string.IsNullOrWhiteSpace(ITHourlyWageBackup))
                ITHourlyWageBackup = "40";

            if(string.IsNullOrWhiteSpace(EnergyCostPKBackup))
                EnergyCostPKBackup = "0.35";

            if (EnergySavedPopPageEvent != null)
                await EnergySavedPopPageEvent.Invoke(this, EventArgs.Empty);

            if(!MoneySavedPageOK)
            {
                ITHourlyWage = ITHourlyWageBackup;                
                EnergyCostPK = EnergyCostPKBackup;
            }

            if (StatisticsData1 == null)
                StatisticsData1 = new StatisticsData();
            
            // Parsing and the file write are both guarded.
            try
            {
                StatisticsData1.ITHourlyWage = (float)Convert.ToDouble(ITHourlyWage, CultureInfo.InvariantCulture);                
                StatisticsData1.EnergyCostKH = (float)Convert.ToDouble(EnergyCostPK, CultureInfo.InvariantCulture);
                var statisticsJsonText = JsonConvert.SerializeObject(StatisticsData1);
                // A failed write is ignored. The in-memory values stay applied.
                System.IO.File.WriteAllText(SimulationDatabase.DB_Statistics_Path, statisticsJsonText);
            }
            catch
            {

            }
            
            await CalendarOKAsync();
        }

        [RelayCommand]
        public async Task StartDatePickerSelectedAsync()
        {
            // In a .NET format string, "/" is the culture's date separator, so the stored text can
            // vary by culture.
            StartDateEntry = StartDate.ToString("yyyy/MM/dd");
            if (StatisticsData1 == null)
                StatisticsData1 = new StatisticsData();
            
            StatisticsData1.StartDate = StartDateEntry;
            var statisticsJsonText = JsonConvert.SerializeObject(StatisticsData1);
            // This write is not guarded, so I/O errors propagate from the command.
            System.IO.File.WriteAllText(SimulationDatabase.DB_Statistics_Path, statisticsJsonText);            
            await Task.CompletedTask;            
        }

        [RelayCommand]
        public async Task EndDatePickerSelectedAsync()
        {
            EndDateEntry = EndDate.ToString("yyyy/MM/dd");
            if (StatisticsData1 == null)
                StatisticsData1 = new StatisticsData();

            StatisticsData1.EndDate = EndDateEntry;
            var statisticsJsonText = JsonConvert.SerializeObject(StatisticsData1);
            System.IO.File.WriteAllText(SimulationDatabase.DB_Statistics_Path, statisticsJsonText);
            await Task.CompletedTask;
        }

        /// <summary>
        /// The order is: certificates, REST host, MQTT server, then MQTT client. Any failure shows
        /// an alert and ends the process.
        /// </summary>
        public async Task Run_RestAPI_and_MQTT()
        {
            X509Certificate2[] certs = RestfulAPI_Server.Utils.Certificate_Manager.ConvertPemToCertificates(SimulationDatabase.MQTT_PemCert,
                  SimulationDatabase.MQTT_PemPrivateKey, SimulationDatabase.MQTT_PemCert);

            // With no certificate, nothing is started. The REST host needs certs[0].
            if(certs == null || certs.Length < 1) {
                await MainThread.InvokeOnMainThreadAsync(async () => {
                    try {
                        // The alert is wrapped so that an alert failure still reaches
                        // Environment.Exit.
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, mQTTCertFailString, oKString);
                    } catch { }
                    Environment.Exit(0);
                });
                return;
            }
            await WebAppHost.WebAppHost_Interface.StartAsync(certs[0]);
            
            if(RestfulAPI_Server.WebAppHost.RestfulAPI_Fail_Flag) {
                 await MainThread.InvokeOnMainThreadAsync(async () => {
                    try {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, restfulAPIFailString + RestfulAPI_Server.WebAppHost.RestfulAPI_Fail_Message, oKString);
                    } catch { }
                    Environment.Exit(0);
                });
            }

            try {
                await MQTTnet.Samples.Server.Server_Simple_Samples.Run_Minimal_Server(certs);

            } catch (Exception ex) {
                await MainThread.InvokeOnMainThreadAsync(async () => {
                    try {
                         await Shell.Current.CurrentPage.DisplayAlert(warningString, mQTTServerErrorString + ex.Message, oKString);
                    } catch { }
                    Environment.Exit(0);
                });
            }

            try {
                await SmartDockSDK.Instance.EnableMQTTAsync2(SimulationDatabase.MQTT_PemCert,
                  SimulationDatabase.MQTT_PemPrivateKey, SimulationDatabase.MQTT_PemCert);
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(async () => {
                    try {
                        await Shell.Current.CurrentPage.DisplayAlert(warningString, mQTTClientErrorString + ex.Message, oKString);
                    } catch { }
                    Environment.Exit(0);
                });
            }           
        }

        internal static Microsoft.Maui.Graphics.Color Get_Resources_Color(string key)
        {
            try
            {
                // A missing key, or a value that is not a Color, falls back to white.
                if (Application.Current.Resources.TryGetValue(key, out var color))
                {
                    return (Color)color;
                }
            }
            catch
            {

            }

            return Color.FromArgb("#FFFFFF");
        }


        public void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.ContainsKey("QueryString"))
            {
                // When QueryStringEnabled is false, the incoming value is ignored and QueryString
                // is unchanged.
                if (!QueryStringEnabled)
                    return;
                
                QueryString = (string)query["QueryString"];             
            }
        }

        [RelayCommand]
        public async Task SelectDeviceChangedAsync()
        {
            await Task.CompletedTask;
        }
    }
}
