using Newtonsoft.Json;
using SmartDockShared.Http.Request;
using SmartDockShared.Http.Response;
using SmartDockShared.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace SmartDockShared.Http
{
    public static class CloudRest
    {
        static HttpClient httpClient;

        public static string API_URL { get; private set; }

        public static void SetURL(string url, int port)
        {
        }

        public static void Reset()
        {
        }

        public static void UpdateAccessToken(string token)
        {
        }

        /// <summary>
        /// Turns a non-success response into an HttpRequestException carrying the server's msg and
        /// status code. The body must be JSON shaped like ErrorResponse, or reading it throws.
        /// </summary>
        private static async Task<HttpResponseMessage> EnsureSuccessResponse(this HttpResponseMessage message)
        {
            if (!message.IsSuccessStatusCode)
            {
                var errMsg = await message.Content.ReadFromJsonAsync<ErrorResponse>();
                throw new HttpRequestException(errMsg.msg, null, message.StatusCode);
            }
            return message;
        }

        public static async Task<string> GetServerVersion()
        {
            return "";
        }

        public static async Task<LoginData> Login(string email, string passwd)
        {
            return new LoginData();
        }

        public static async Task<LoginData> RefreshToken(string token)
        {
            return new LoginData();
        }

        public static async Task<UserData> GetUser(string id)
        {
            return new UserData();
        }

        public static async Task<UserData> UpdateUser(string id, UserData data)
        {
            return new UserData();
        }

        public static async Task<MqttInfoData> GetMqttInfo()
        {
            return new MqttInfoData();
        }

        public static async Task<MqttCertData> GetMqttCert(string id)
        {
            return new MqttCertData();
        }

        public static async Task<SiteData[]> GetSites()
        {
            var array = new SiteData[1];
            return array;
        }

        public static async Task<SiteData> GetSite(string id)
        {
            return new SiteData();
        }

        public static async Task<UserOwnsSiteData[]> GetUserOwnsSites()
        {
            var array = new UserOwnsSiteData[1];
            return array;
        }

        public static async Task<DockData[]> GetDocks(string siteId)
        {
            var array = new DockData[1];
            return array;
        }

        public static async Task<DockData> GetDock(string id)
        {
            return new DockData();
        }

        public static async Task<DockData> PatchDock(string id, IDictionary<string, object> patches)
        {
            return new DockData();
        }

        /// <summary>
        /// Builds the dock record from the arguments, with two MAC entries named IoT and Ethernet,
        /// firmware version 1.0 and a point location of (-1, -1).
        /// </summary>
        public static async Task<DockData> CreateDock(
            string id, string uuid, string name,
            string mcuMAC, string ethMac, string serialNo, string modelName, string deviceKey,
            string certId, string groupId, string locationId, string uplinkId,
            string siteId, DockPortNums portNums)
        {
            var data = new DockData();
            data.id = id;
            data.name = name;
            data.macs = [new DockMACData
                {
                    name = "IoT",
                    mac = mcuMAC
                },
                new DockMACData
                {
                    name = "Ethernet",
                    mac = ethMac
                }
            ];
            data.mac = "";
            data.serialNo = serialNo;
            data.model = modelName;
            data.siteMqttCertID = certId;
            data.bleMeshProfile = new DeviceProtocolProfile
            {
                uuid = uuid,
                beginAddr = 101,
                deviceKey = deviceKey
            };
            data.firmware = new DeviceFirmware
            {
                model = modelName,
                version = "1.0"
            };
            data.loc = new CoordinateData
            {
                type = "point",
                coordinates = [-1, -1]
            };
            data.numAudios = portNums.numAudios;
            data.numEthernets = portNums.numEthernets;
            data.numHDMIs = portNums.numHDMIs;
            data.numDPs = portNums.numDPs;
            data.numUSBTypeAs = portNums.numUSBTypeAs;
            data.numUSBTypeCs = portNums.numUSBTypeCs;
            // A null or empty groupId gives null groups rather than an empty array. locationId
            // follows the same rule.
            data.groups = string.IsNullOrEmpty(groupId) ? null : [
                new()
                {
                    id = groupId
                }
            ];
            data.locationID = string.IsNullOrEmpty(locationId) ? null : locationId;
            data.wifiAP = " ";
            data.siteID = siteId;
            return data;
        }

        public static async Task DeleteDock(string id)
        {
        }

        public static async Task<MqttCertData> CreateDeviceMqttCert(string id, string deviceId, string siteId)
        {
            return new MqttCertData();
        }

        public static async Task DeleteDeviceMqttCert(string id)
        {
        }

        public static async Task<DockStatusData> GetDockStatus(string id)
        {
            return new DockStatusData();
        }

        public static async Task<LocationData[]> GetLocations(string siteId)
        {
            var array = new LocationData[1];
            return array;
        }

        public static async Task<LocationData> GetLocation(string id)
        {
            return new LocationData();
        }

        public static async Task<LocationData> CreateLocation(string name, string siteId)
        {
            return new LocationData();
        }

        public static async Task<LocationData> PatchLocation(string id, IDictionary<string, object> patches)
        {
            return new LocationData();
        }

        public static async Task DeleteLocation(string id)
        {
        }

        public static async Task<GroupData[]> GetGroups(string siteId)
        {
            var array = new GroupData[1];
            return array;
        }

        public static async Task<GroupData> GetGroup(string id)
        {
            return new GroupData();
        }

        public static async Task<GroupData> CreateGroup(string name, string siteId)
        {
            return new GroupData();
        }

        public static async Task<GroupData> PatchGroup(string id, IDictionary<string, object> patches)
        {
            return new GroupData();
        }

        public static async Task DeleteGroup(string id)
        {
        }

        public static async Task<FirmwareData[]> GetFirmwares(string siteId)
        {
            var array = new FirmwareData[1];
            return array;
        }

        public static async Task<FirmwareData> GetFirmware(string id)
        {
            return new FirmwareData();
        }

        public static async Task<UplinkData[]> GetUplinks(string siteId)
        {
            var array = new UplinkData[1];
            return array;
        }

        public static async Task<UplinkData> GetUplink(string id)
        {
            return new UplinkData();
        }

        public static async Task<UplinkData> CreateUplink(string id, string name, string siteId)
        {
            return new UplinkData();
        }

        public static async Task<UplinkData> PatchUplink(string id, IDictionary<string, object> patches)
        {
            return new UplinkData();
        }

        public static async Task DeleteUplink(string id)
        {
        }
    }

    /// <summary>
    /// Resends a request with a refreshed access token when the server answers 401 Unauthorized.
    /// </summary>
    internal class JwtRefreshHandler : DelegatingHandler
    {
        private const int RETRY_TIMES = 3;
        private int retries;

        public JwtRefreshHandler()
        {
            // The server certificate is accepted only when platform validation reported no policy
            // errors. Client certificates are supplied manually.
            InnerHandler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, cetChain, policyErrors) =>
                    {
                        return policyErrors == SslPolicyErrors.None;
                    }
            };
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // The counter lives on the handler instance, so all requests through it share it. It
            // is reset only when a response passes through without a refresh. After three
            // refreshes in a row, a 401 goes straight back to the caller.
            if (response.StatusCode == HttpStatusCode.Unauthorized && retries < RETRY_TIMES)
            {
                retries += 1;
                string refreshedToken = await RefreshTokenAsync();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshedToken);
                // The resent response is returned as is, even if it is another 401.
                return await base.SendAsync(request, cancellationToken);
            }

            retries = 0;
            return response;
        }

        /// <summary>
        /// Requires a logged-in account with a non-empty refresh token. The new tokens are stored
        /// on the account before the access token is returned for the Bearer header.
        /// </summary>
        private async Task<string> RefreshTokenAsync()
        {
            var loggedAccount = SmartDockSDK.Instance.CurrentLoggedinAccount.Account ?? throw new InvalidOperationException("Logged in account does not exist.");
            var refreshToken = loggedAccount.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new ArgumentNullException("Refresh token is null or empty.");
            }

            var data = await CloudRest.RefreshToken(refreshToken);
            await loggedAccount.UpdateDataAsync(data);
            return data.accessToken;
        }
    }
}
