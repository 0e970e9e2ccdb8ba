using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using MQTTnet.Samples.Server;
using Newtonsoft.Json;
using RestfulAPI_Server;
using RestfulAPI_Server.Utils;
using SmartDockShared;

namespace SmartDockDeploymentApp.Utils {
    /// <summary>
    /// Switches the Server IP and restarts the RESTful API, the MQTT server and the MQTT client.
    /// </summary>
    public static class ServerIPSwitcher {
        /// <summary>
        /// Stages run in order: RESTful API, MQTT server, MQTT client. The first failure returns
        /// with FailStage and Detail set, and later stages are skipped. Success becomes true only
        /// when all three restarts pass.
        /// </summary>
        public static async Task<ServerIPSwitchResult> SwitchAsync(IPAddress iPAddress, string interfaceID, string netInterfaceAndIP) {
            var result = new ServerIPSwitchResult();

            // Both IP holders are set before any restart, so the restarted services read the new
            // address.
            RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP = iPAddress;
            SmartDockShared.SmartDockSDK.Server_IP = iPAddress;

            // --- Bind NetworkMonitor to the newly-selected NIC.
            NetworkMonitor.TargetNICId = interfaceID;
            try {
                // Broker URIs are rewritten to the new ServerIP. Any exception here is ignored,
                // and the switch goes on.
                if (RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1?.content != null) {
                    foreach (var mqttitem in RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content) {
                        mqttitem.uri = RestfulAPI_Server.Web.RestfulAPI_ServerIP.ServerIP.ToString();
                    }
                }
            }
            catch { }

            // ServerIP is filled in even when a later stage fails, so callers can still show which
            // address was attempted.
            result.ServerIP = SmartDockShared.SmartDockSDK.Server_IP.ToString();

            // --- RestfulAPI restart
            WebAppHost.RestfulAPI_Fail_Flag = false;
            var certs = Certificate_Manager.ConvertPemToCertificates(
                RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert,
                RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemPrivateKey,
                RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert);
            // The first converted certificate is the one handed to the web host on restart.
            await WebAppHost.WebAppHost_Interface.ReStartAsync(certs[0]);

            // The flag was cleared just before this restart, so it reflects only this attempt.
            if (WebAppHost.RestfulAPI_Fail_Flag) {
                result.FailStage = ServerIPSwitchStage.RestfulAPI;
                result.Detail = WebAppHost.RestfulAPI_Fail_Message;
                return result;
            }

            // --- MQTT Server restart
            if (!await Server_Simple_Samples.Restart_MQTT_Server()) {
                result.FailStage = ServerIPSwitchStage.MQTTServer;
                result.Detail = Server_Simple_Samples.RestartErrorMessage;
                return result;
            }

            // --- MQTT Client restart
            try {
                await SmartDockSDK.Instance.DisableMQTT();
                await Task.Delay(2000);
                await SmartDockSDK.Instance.EnableMQTTAsync2(
                    RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert,
                    RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemPrivateKey,
                    RestfulAPI_SimDatabase.SimulationDatabase.MQTT_PemCert);
            }
            catch (Exception ex) {
                result.FailStage = ServerIPSwitchStage.MQTTClient;
                result.Detail = ex.Message;
                return result;
            }

            // Persist Server_Data.json NetInterfaceAndIP for next boot
            try {
                // Saved only after all restarts succeed, so a failed switch is never written for
                // the next boot. A write error is ignored and does not clear Success.
                RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1.NetInterfaceAndIP = netInterfaceAndIP;
                string serializedconfiguration = JsonConvert.SerializeObject(RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_DockNavi1, Formatting.Indented);
                File.WriteAllText(RestfulAPI_SimDatabase.SimulationDatabase.Server_Data_Path, serializedconfiguration);
            } catch { }

            // Fingerprint re-measurement: external IP / DNS / RTT all change on switch.
            await NetworkFingerprintManager.SampleCurrentAsync(interfaceID, iPAddress, trigger: "Server IP switched");
            // Runs after the fingerprint is re-sampled, so the stored status matches the new NIC.
            NetworkMonitor.RefreshLastStatus();

            result.Success = true;
            return result;
        }
    }
}
