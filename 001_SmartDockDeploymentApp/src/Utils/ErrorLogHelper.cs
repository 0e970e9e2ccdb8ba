using System.IO.Compression;
using System.Net;
using System.Text;
using Lextm.SharpSnmpLib;
using SmartDockShared.Snmp;

namespace SmartDockDeploymentApp.Utils
{

    /// <summary>
    /// Decodes 16-hex-character log records: characters 0–7 hold the timestamp, 8–9 the error code,
    /// 10–11 the module and 12–15 the info. Non-hex characters make Convert throw FormatException.
    /// </summary>
    public static class ErrorLogHelper
    {
        /// <summary>
        /// Reads only characters 0–7, as a big-endian 32-bit value. The bytes are reversed on
        /// little-endian hosts, so the result does not depend on host byte order. Example:
        /// "0000012C" followed by any 8 hex characters gives 300.
        /// </summary>
        public static uint GetTimestemp(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("GetTimestemp Hex string is null or empty.");

            if (hex.Length != 16)
                throw new ArgumentException("GetTimestemp Hex string must be exactly 16 characters.");

            // 1. 將前 8 個 hex字元 (index 0~7) 轉為 0~3 byte
            byte[] byteArray = Enumerable.Range(0, 4)
                             .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))
                             .ToArray();

            // 2. 若系統為小端（多數情況），須反轉回原始顯示的大端
            if (BitConverter.IsLittleEndian)
                Array.Reverse(byteArray);

            // 3. 轉為 UInt32 類型
            return BitConverter.ToUInt32(byteArray, 0);
        }

        /// <summary>
        /// A message's position in this list is its error code byte, so entries must keep this
        /// order.
        /// </summary>
        private static List<string> ErrorMessage = new List<string>
        {
            "FW Boot Up",
            "I2C Error",
            "SPI Error",
            "Over Current",
            "FWU SHA hash error",
            "FWU error",
            "Ether net disconnect",
            "MQTT disconnect",
            "HTTP(8000) broken",
            "MQTT(8883) broken"

        };

        public static string GetErorrMsg(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("GetErorrMsg Hex string is null or empty.");

            if (hex.Length != 16)
                throw new ArgumentException("GetErorrMsg Hex string must be exactly 16 characters.");

            // 截取index=8~9的兩個 hex 字元 → byte
            int ErrorMessge = Convert.ToInt16(hex.Substring(8, 2), 16);

            // Codes past the end of the list come back as decimal text. "0A" gives "10", because
            // the list holds 10 entries.
            if (ErrorMessge >= ErrorMessage.Count)
            {
                return ErrorMessge.ToString();
            }

            return ErrorMessage[ErrorMessge];
        }

        /// <summary>
        /// A name's position in this list is its module byte, so entries must keep this order.
        /// </summary>
        private static List<string> Modelu = new List<string>
        {
            "MAIN",
            "MTX",
            "NET",
            "FWU",
            "FPL",
            "SMC",
            "SW0",
            "VL108",
            "VL817",
            "VL822Q7",
            "VL822Q8",
            "RTD2188",
            "G756",
            "TPA626",
            "M467"

        };

        public static string GetModule(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("GetModule Hex string is null or empty.");

            if (hex.Length != 16)
                throw new ArgumentException("GetModule Hex string must be exactly 16 characters.");

            // 截取index=10~11 的兩個 hex 字元 → byte
            int modelu = Convert.ToInt16(hex.Substring(10, 2), 16);

            // Unknown modules come back as decimal text: "0F" gives "15".
            if (modelu >= Modelu.Count)
            {
                return modelu.ToString();
            }

            return Modelu[modelu];
        }

        /// <summary>
        /// The last 4 hex characters are returned raw, without decoding.
        /// </summary>
        public static string GetInformation(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("Hex string is null or empty.");

            if (hex.Length != 16)
                throw new ArgumentException("Hex string must be exactly 16 characters.");

            // 截取index=12~15 的四個 hex 字元 → string.
            string info = hex.Substring(12, 4);

            return info;
        }

        public static string LineofLog(string timeStemp, string errCode, string module, string info)
        {
            string CsvEscape(string s)
            {
                // Only fields containing a comma, quote or newline are quoted, with inner quotes
                // doubled: a"b,c becomes "a""b,c".
                if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
                {
                    s = s.Replace("\"", "\"\"");
                    s = $"\"{s}\"";
                }
                return s;
            }

            return string.Join(",",
                CsvEscape(timeStemp),
                CsvEscape(errCode),
                CsvEscape(module),
                CsvEscape(info));
        }

        /// <summary>
        /// Returns 0 for a blank or unparsable address, for a reply that is not an integer twice in
        /// a row, and for any exception. An exception on the first read skips the retry.
        /// </summary>
        public static async Task<int> GetDockErrorLogCount(string iPAddress)
        {
            int logCount = 0;

            if (string.IsNullOrWhiteSpace(iPAddress))
            {
                return logCount;
            }

            if (!IPAddress.TryParse(iPAddress, out var ip))
            {
                return logCount;
            }

            try
            {

                if (!int.TryParse(await SnmpManager.GetDeviceStringDataV3Async(ip, DeviceOID.GetLogCount, 3000), out logCount))
                {
                    await Task.Delay(50);
                    if (!int.TryParse(await SnmpManager.GetDeviceStringDataV3Async(ip, DeviceOID.GetLogCount, 3000), out logCount))
                    {
                        logCount = 0;
                        return logCount;
                    }
                }

            }
            catch (Exception)
            {
                logCount = 0;
            }

            return logCount;
        }

        /// <summary>
        /// Sends the index as UTF-8 decimal text. A false result or an exception gets one retry
        /// after 50 ms. The retry's result is not checked, and an exception from it reaches the
        /// caller.
        /// </summary>
        public static async Task SetDockErrorLogIndex(string iPAddress, int index)
        {

            if (string.IsNullOrWhiteSpace(iPAddress))
            {
                return;
            }

            if (!IPAddress.TryParse(iPAddress, out var ip))
            {
                return;
            }

            try
            {
                if (!await SnmpManager.SetDeviceDataAsync(ip, DeviceOID.GetLogIndex, new OctetString(Encoding.UTF8.GetBytes(index.ToString())), 3000))
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {

                await Task.Delay(50);
                await SnmpManager.SetDeviceDataAsync(ip, DeviceOID.GetLogIndex, new OctetString(Encoding.UTF8.GetBytes(index.ToString())), 3000);
            }

        }

        /// <summary>
        /// Reads the same GetLogIndex OID that SetDockErrorLogIndex writes. An exception gets one
        /// retry after 50 ms, and a second exception reaches the caller. A null reply becomes "".
        /// </summary>
        public static async Task<string> GetDockErrorLog(string iPAddress)
        {
            string logResult = "";
            if (string.IsNullOrWhiteSpace(iPAddress))
            {
                return logResult;
            }

            if (!IPAddress.TryParse(iPAddress, out var ip))
            {
                return logResult;
            }

            try
            {
                logResult = await SnmpManager.GetDeviceStringDataV3Async(ip, DeviceOID.GetLogIndex, 3000);

            }
            catch (Exception)
            {
                await Task.Delay(50);
                logResult = await SnmpManager.GetDeviceStringDataV3Async(ip, DeviceOID.GetLogIndex, 3000);
            }

            logResult ??= "";

            return logResult;
        }
    }
    
}
