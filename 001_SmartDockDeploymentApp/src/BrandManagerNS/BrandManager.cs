using System.Linq;
using Microsoft.Maui;
using SmartDockShared;
using System.Reflection;
using SmartDockShared.Snmp;
using SmartDockShared.Models;
using SmartDockDeploymentApp;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using SmartDockDeploymentApp.Utils;
using SmartDockDeploymentApp.ViewModels.Firmwareupgrade;

namespace SmartDockDeploymentApp.BrandManagerNS
{
    /// <summary>
    /// Chooses brand behaviour from the app name and the assembly description. InitialBrandManager
    /// must run first: the other members read the fields it sets, and the welcome-page members
    /// compare the app name against the same fixed strings.
    /// </summary>
    public static class BrandManager
    {
        #region Private
        /// <summary>
        /// Holds the first comma-separated field of the description. It stays empty until
        /// InitialBrandManager runs, and the comparisons with variant names fail while it is empty.
        /// </summary>
        internal static string AssemblyDescriptionString = ""; // AssemblyDescriptionAttribute from project configuration
        /// <summary>
        /// Cached copy of AppInfo.Current.Name. Only InitialBrandManager and
        /// GetDeviceListModelWidth read it; the other members query AppInfo directly.
        /// </summary>
        internal static string AppInfoCurrentName = "";
        /// <summary>
        /// Set only by InitialBrandManager for a known brand and variant, and passed unchanged to
        /// DeviceModelHelper.SystemConfigInitial.
        /// </summary>
        public static string SystemCFGString = "";
        #endregion

        #region Public
        /// <summary>
        /// Stays null until InitialBrandManager reaches a brand block, and stays null if the app
        /// name matches no brand.
        /// </summary>
        public static SnmpManager? SnmpManager1;
        #endregion

        /// <summary>
        /// Returns false on any unrecognised input. Values assigned before the failing check are
        /// not rolled back, so the shared flags may end up partly set.
        /// </summary>
        public static bool InitialBrandManager()
        {
            AppInfoCurrentName = AppInfo.Current.Name;
            // The description must hold at least six comma-separated fields: a variant name, then
            // the Portsense, Dashboard, Log, OSD and ExpoAPI tokens in that order. For example,
            // "The Dock App,HasPortsense,NoDashboard,HasLog,NoOSD,NoExpoAPI". Fields after the
            // sixth are ignored.
            var attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyDescriptionAttribute>();
            string? attributeString = attribute?.Description;
            try
            {
                // A missing attribute leaves attributeString null, so Split throws. Fewer than six
                // fields makes an index throw. Both land in the catch and return false.
                AssemblyDescriptionString = attributeString.Split(',').ToArray()[0];
                // Tokens must match exactly, including case and spacing. "HasPortsense " with a
                // trailing space matches neither branch and returns false.
                if (attributeString.Split(',').ToArray()[1] == "HasPortsense")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.PortSenseEnable = true;
                }
                else if (attributeString.Split(',').ToArray()[1] == "NoPortsense")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.PortSenseEnable = false;
                }
                else return false;
                if (attributeString.Split(',').ToArray()[2] == "HasDashboard")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.DashboardEnable = true;
                }
                else if (attributeString.Split(',').ToArray()[2] == "NoDashboard")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.DashboardEnable = false;
                }
                else return false;
                if (attributeString.Split(',').ToArray()[3] == "HasLog")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.LogEnable = true;
                }
                else if (attributeString.Split(',').ToArray()[3] == "NoLog")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.LogEnable = false;
                }
                else return false;
                if (attributeString.Split(',').ToArray()[4] == "HasOSD")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.OSDEnable = true;
                }
                else if (attributeString.Split(',').ToArray()[4] == "NoOSD")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.OSDEnable = false;
                }
                else return false;
                if (attributeString.Split(',').ToArray()[5] == "HasExpoAPI")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable = true;
                }
                else if (attributeString.Split(',').ToArray()[5] == "NoExpoAPI")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable = false;
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }

            // The brand blocks run after the flags are parsed, so any flag a brand sets here
            // overrides the token from the description.
            if (AppInfoCurrentName == "DockNavi APP")
            {
                SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = false;
                SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = false;
                // Overrides the ExpoAPI token for this brand. Only the "Eltemex App" variant
                // switches it back on, below.
                RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable = false;
                RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = true;
                RestfulAPI_SimDatabase.SimulationDatabase.DockName = "DockNavi";
                SmartDockSDK.Instance = new SmartDockSDK(); // For DockNavi
                // Here the variant check comes before the licence key is set, so an unknown
                // variant returns false without a key. The other brands set the key first.
                if (AssemblyDescriptionString == "Eltemex App")
                {
                    RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable = true;
                    // Each variant picks its own SnmpManager type, so SnmpManager1 depends on both
                    // the brand and the variant.
                    SnmpManager1 = new SnmpManager_OTS();
                    SystemCFGString = "OgJG9an+XhwEhwbwYtUDCMaYO8PPPC6UQ26Mtcv8xfx5s4DtX7tIsQLYwEgWTWBeJeqbTCw+Tj2/zFgtw+YflhDX3MsiPv8KV7RBCYZQFlSDXPqJSgqeDCsVKjgaiLMn6gxBu/JtHc+LN/2GYgJ9/ZQkBxjWbW684+CJll4HTduBdfWIqdEH4H/G+3k4PrEdscHkParBSO+A/bTGg0lIm6XUTPiPr10H6SFSnL7iy7bQCcZUp72OV30Zd2ARMsM3Jdxcx/nN5OBjAXLw4GMzoLKj8NEydiEzoQfYEbzL0jrA/7iruvQcjNaGVyC6478i/OvBu3wTw9E33uuXgt7s/A==";
                }
                else if ((AssemblyDescriptionString == "The OTS App") || (AssemblyDescriptionString == "The OTSS App"))
                {
                    SnmpManager1 = new SnmpManager();
                    SystemCFGString = "SvcZ/gRX7gHO48uvVX1DY08xTEHud3HDgYit7TKMJaM9XgBXx91KMUkc9rSU4pcFGgD3aepV0D880xOvbQ7IysSQ3PQOFpvJ2nQOoYEf5harjozrHQE/crdM3leLGvx4SsOaUCuoCz/nlop80ygk50bzxsrNOhvMtyLV7CjhU7sLGpxGFXc3jL8nofjCnNpR0J9EQn7rwp0xFgm+AEqSFCtkvqJsi3Bn8kwZhTgY+J3oDe1us/GP9bcuupoDD9mSMGZF2sLGLPdc2/73HZLGUAzzWV5y1VYe1WT/kfKYeRl/EHBrjK+71wdZHIaJV6txE7Auhh8Hn+rqsUIuMuijWA==";
                }
                else return false;
                // Reached only after a known variant has set SystemCFGString.
                RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLcd/iR1TxHcEkLCdnJthnUQVZlX0fNOF0w0aMnJ/e+prkSTjMnQexLHrcpgzajMQ/3A7gVUTd558RNFrEbwnFpROXtqzFpzzgLLUijwnvWMTtUzESOj/6Q6I6TtH3ldhnNbQPROb90gY0f8VdeQOtF9CV+SOV3TjMfKHNNaAgVr1K4WwCm5DPVpKPpxsV/dlobuqRsLeiJIhyNzpuI88bUeld3GW57wr5br30cTNlJVddKM6Cdw1XT2Hw/w+xrDZGR8Mtbo01kQWvaZ9kAiNJ08smoBmwghxhMOIrKge7pkYfMAvYL8lf0ZsdFVrH3RbPOEi5Da4lbveEdnegCqhLei/Yf5vvfcEWwjS3vWs65rlgEdVhdQzB3yiKZmHuOlTWyPdby5Bh8G7EoV1RuOQWQZuyIyJboV9zPKs/z/18I9+QbvElNqsZUVu+k3BRqGXFPImGSaGv9CRqCKgYmym8/IK/HUUq72301G1i/wsh6SZeNaYehk9NOsrXcrOCcSV7k1Q6veJxNuy5HvBS3u7i0rc9FWPIsyiiplRvPs3KnDnn8ekQifB0Wfq3YwBwbAXRiwTPPmS1tKPu=";
                return true;
            }

            if (AppInfoCurrentName == "DockMate")
            {
                SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = false;
                SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = false;
                SnmpManager1 = new SnmpManager();
                SmartDockSDK.Instance = new SmartDockSDK();
                RestfulAPI_SimDatabase.SimulationDatabase.DockName = "DockMate";
                RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLdz/eN1MnAlThRPrrEqkeQTNJmC0oADR6j1zHcE/a+iibOSrVmZcwBG3hag4LUOjhFAAUAo8bnxsRwDc89lrcRZdp/SNhe1owi6q+3ecO3FWBJA4T/Fi/Roz9Q7gOQgSWr5ARH8+oxdlRMQgH+NrEAcvsBeNFGEQXJ3NIC9Ea7Ay/lRp3iL5u8aCcBILD8l4jkqxNKYUoqQmXSLBp1NQM0C5yFKoOBrAwjMKMmb5w1nlSW83UUkZRELudxmRmpgBYbvRJuAuj3i36ueLx6uOrjYxZYURW5zKyW/MyEnf2UNmw9yS9qhrqmGmiVbkglQjcexUCUl2Fn2DZUArkAeE3d3ObpCkkHVU4WczWVL5R3r5sf+Sr5nMLlpXkKiDuEBXuEZFJYckEEt/ku3wdE6IEijhCOfiU9uTbiVUL5nDGkIGNi8jw862PCLbd6mNg6LsOK+J+NbKM3vCAopznvbTQJdYeSHxPTmVOM5UbhUx4suLZduzVvveOcoD+RP6Zb4LbJ7bOMSd+dYdTEJXkc7ohAvOXsDaADo8O6mPqZj1XiEkd4sjMtgI3Bql6SYcqmokKJfGssrDmelSK=";
                // Variants are matched by exact string. An unlisted description returns false
                // after the PIN, network and licence fields are already set.
                if (AssemblyDescriptionString == "The Dock App 2")
                {
                    SystemCFGString = "OXuPF+SEO/XVQi6YaOIrDTvtrUyvX+RifZtM6zZh04K2e3AVm1l8ZNwhODQ384jHblAYgbQCIaDil1khBgFlEyQyzYUrYMeaot3kc4KYJrKUmx+qk4WXXgya61u388/6PSCfGoOxk7ZdONQLnt8dli/dF1D4QmUilidmEuN5v3VLMwr6w0koTinTa5AvNcAeDGw9s9ZckjEqvimQ0Y1DibT5Xuj5wgZUBXK+ghKpycWH98aThkjMzX3vOriCoGRZ2ukfZVFK+n/TzGZr+1INGML3/M91HOnROQ+CSJOkfxG0bHL+i+cOsTWnv/9Idk6LrtimyCVCDPmXa6JDoRHGww==";
                }
                else if (AssemblyDescriptionString == "The Dock App 5")
                {
                    SystemCFGString = "WJJjrsHlHQIY+Arg51IWvLTh4EY8wBMDZ8StCW0wkj/gHWr2WsRslomkFN97sxAvpO0Ttqe8TAjX7F0IYY7O04PxGih9jwK8BfrJwX/gRsPlVdrGgrvVMkoHgPs/n/atGawTGTqqc2K7IAM88NCsc46GwSbFKdVa5vLUCAkPRaYjbbd7/Fyz7lnXKXyiExF9sQVhXEIe1tPaLmXMq0R3XyajnJYd18yx4Yagikm2vOqT0CfiJ8UM9udDyBFULheFFzTTYkGkwd4EQ084KFQ4LwmSEnvSSA1h//JZst5QT3lmROPy2ZOKOwYj7WzFmbVvhvW/qhDNhvmV8W6SVj03aA==";
                }
                else if (AssemblyDescriptionString == "The Dock App S2")
                {
                    SystemCFGString = "IqFrW52ERJhgfYIZF9n2Wn616EwTaOTy5rPXQGf36Q3+yTpGVsZvg8PPfdYONISX55MiP8np6AwVAqFiRxwh9hri48lTxFksrgC5+ULli5Ah3yxhruymrz3ejv7UeqcLprmpgZ0JXhG+Xqp0/PCUIRReLKDFPa4jb3+SD0xkXg1isVFdz5OEb7rF6JBhmOLtcnHlwvfiSMNwOiLIAjut6+9eXSz3pPUdoU3af7EPzpbFv4MCjizQQIkK6va2bkCJJ8HOpheX3J5kpw4PE76mYZzcZZP7JSztQPxWjqH6Ac8LKZ07ox6CV3mAzORea0TJ4WV4TWWbrOSoZjeebcZjlQ==";
                }
                else if (AssemblyDescriptionString == "The Dock App S5")
                {
                    SystemCFGString = "OXuam/kUWqS1fqyJXJcnAKpJAk5OHs62snvBLozxgT9Ke7ZRH19ilxaZv85wQyctJv58pYE3Gd1FTm5JuRcAoWkie0rFs61waowMzLAl3pvPkq1JJ7HJpf/hMvf3vEyPKxneWTA6colOI0yZXDXoMjLBD05iWPmML6yV7zu6moo3L5i/4Qoy1q9e+casmlMEzL0wqBGS3Xy8yWbVcQNpAyLym22zkl7VAEIM1s10jr3cX+s6RnLmwtiKKBx9tWogZHbm7ITHss2PKXZDPJOeBw/ROjzv/C4cC14O8msMEBh1eRXGgk+i2KcqWX2Kp8GUBygrkt+ZFcSLA8qD2tZ/HA==";
                }
                else return false;
                return true;
            }

            if (AppInfoCurrentName == "DalraTra.com Smart Dock Manager")
            {
                // The only brand that turns on the PIN checks. Both PinCheck flags and the
                // PindToConnectCheck in SimulationDatabase are set together so the two classes
                // agree.
                SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = true;
                SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = true;
                RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = true;
                RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = true;
                SnmpManager1 = new SnmpManager_Dalratra();
                // The only brand that uses SmartDockSDKElnoro instead of the base SmartDockSDK.
                SmartDockSDK.Instance = new SmartDockSDKElnoro(); // For DalraTra.com Dock
                RestfulAPI_SimDatabase.SimulationDatabase.DockName = "194-DOCK";
                RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLar/zF5AmMzNwZQxdXiauNHBJcJ2eWKW8d5uVqH/z+qfqZCoAmIojPLkXhryeFQrXOHmksIpAEbVqtnzbCCalPNCpHR0jef4ZrWnCCByMvIFS9MHPOLpIJ7sFZjUISHPq6bJpq4VpbTuoAAWmc6Hq6RQbYggh9LpMTjOnahVjL4QKy6uIXBSM5ha+v13WsXqj0ufY/cXd5ahhabrL0JFXFdRUhprcWbSxE6LPY3OtkP8PPV2lrB/wLkuWXr2OLkdb6sVCIiGabtmEwQhoy/KDbXO8husBhtwutciV1mti/xe4kJEbapf+A8i9/nfx73NvoBlZpt3F9wGjfex3eF1Mym1S+UgjUtU6VyyB+mzrQghU26PISJoPdOR4uEFGQ5FFV8gEbnY35SPQfM4Y+tWsD8hX7NeQItPGt+zDuDoQWe8mE50FyGcBylX4i+3WYuu43xVuQNWbfXmIpEjX2sOz5TegLJcLV/NYkTm608dmPMpIQ2TrA9wO/GqC4+ijXasOtOpRBB6ea9vu0GMrZL5PxHcP3siYqjXT3qGpZz5LaXhf4apEcjS4Unh5KcTeeXGNdqWFPzU0oLEp=";
                if (AssemblyDescriptionString == "The Dock App")
                {
                    SystemCFGString = "Jr1g5XXWqhDumFlsyfIkN3e78uA6jb5rfxiCyEiCuP4w0D9M2Vc3NJ+r0nJNmOb5dhP/TH8lK8BolLNtQxa2VnwuqzJIXxR3HJLAWfIEuUSCQ2cIHWQJFfYSyGUrzG2zSx68ED0I4al5Y64QbCDi0EnXCTyM3KE5ue7U8RxmuKxf4hjs78rHWxBI9FLDsVC99L1spZZGZH4VlmsDKcqJt6htzsCL38QpdQQtLELU7JQq2i3L1e9WBgcmnsLbNPyoLwOq2StH9Bt9IjiEXMQCe5gtYxUJhQ9/RGzuBDh94Vuhqf16KLE4+MI0dRhZwqSLAtG+KZqcobgEd44MVuKVqQ==";
                }
                else if (AssemblyDescriptionString == "The Docks App")
                {
                    SystemCFGString = "QWqzMSIt/2Nu6OZHnJ9G7bFeQEYRD4IzIHm2SUr4AOeza2LibikVPqDxzbnirniGcj3a8U7dH7P8jzXGIFvwlNRamjw6K60+GOARxgzBmUTNZxF5qKkyJT18L9jVx5ICVK0jSfbWOrMXnkIXmhje6gxhw9frLgJOM0qnwq06fvCZi/xhjwVofW0vFejbWUczfoUgWghOiXXq+Vr9hIGyhAvd7upUstvj5szMzj0/dc3vkhx+H5MwtRESOLbZH69F7k2jCJ/+bfGp0fdcRYUJvXcRINXD6wqx9vs7iPPoYtZN/CQhAAZy+LxXrCdN16NPTBNBRNBhuvco0k7OWVYweA==";
                }
                else return false;
                return true;
            }

            if (AppInfoCurrentName == "NAVI DECK")
            {
                SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = false;
                SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = false;
                SnmpManager1 = new SnmpManager();
                SmartDockSDK.Instance = new SmartDockSDK();
                RestfulAPI_SimDatabase.SimulationDatabase.DockName = "NAVIDECK";
                RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLke/iQ9DqTiLoHFvdRfztSFMZcH4iEBG2n3lSzH/g+buqRNoSrOifBPsEJCo8WxzAC+drUXeBN5jTelLVBWmYnwmeeXhUnTs0Oej6ax9XIMJ8f1Zt/62tcF1fq2yidEHZU1NXp5oEtZubPyVTQy0cLhCSkdB/aPekNtgwYQGEK0zKMZPhjYAt/T3eXUxFHOoawyUYtQ/3IXlELOOSGYzjLru1anoGmpgkWtGBYPCapMheRaE0LRDjKN07ooU+NespszzZm5gsF3QvFjW3G7aDwc3gz3/Z4U6cEC/VfqupqSbQyImoGrEfNlSVjd7X5mMOftuXO4DyF9hSFZygIvEtcCQCLYfOY3MxcVcGbvKZZ/Xk4qsBNOXowj+AxHb/TXdFasIVETkT5di5Uglp0q/PrjBitnlLsKg0Kmiu/jCZ207nYoxd674xiegjV4KvD65APW93AxbZ/yqjY+98EweScoGQf28OQ8vu12ujnoEV+HkVKxHBpEzmzdFKuH866UhWU54loTRYxRa0SwxYivg1jKpmUxqaypkDfxSeUt9UwAbr2jkNmrU4Ndd6VtQfwUYWjmPQRkV7yZUa=";
                if (AssemblyDescriptionString == "The Dock App")
                {
                    SystemCFGString = "K0BU2T9cfPoW5ePPB6uHRcqT7JZKfNZ2H9ZAD2SKJ2SIvSWO4ECmA3KYi6S2uY1VdcNCJ8QZXUR8YuiaOjFH3nScIr40tuYzpVjw2ICB1Fin+wirNxSo482noGuSfrBtKR8DY4MyfkZ+Y3vefTrrIXpu2ByF/wMMPwBN1blfGKAXNndX1j1bz7jBy52JoTdYVs6a7SjlZp/Lfi1AChzr0zpX3BiSR5azrmkLY0tPtVaInCjlIdJHxxpz63aKI4Xf2Vqi9iyPh+NzUCySzj1DVN7oYomYX84sUG88ofmx17Gaf1w2IRPxCT6nHE40byDtE7IkmJnyikBZ49uDmP3gNw==";
                }
                else if (AssemblyDescriptionString == "The Docks App")
                {
                    SystemCFGString = "SApNQmFYmNioy+NHgpfnOiFU8TV+j9KgmN8HF0GzYNVJKqviExCiiDNspSlqxiWOoyvSviib5cQ2Mtrpv/7fSws+jtSTs+oJVhIUMqONVZ7iwJb+cJ0rOQXhA8szXhpRk3mWxANMptupTUI+cDSGupfZz3Nd9Pip4gPFeTTbEhSe8usyRO6jP4me0XWKnPVMipME4zWg45387VfGmfZlRAiuWcgQK4LUuhVUGESPFSshupY3CTb/Jl8vTv+MM9DukC9qbgP6qZ4qC3+tiA1z4SQtbjHlPDRDSnfjdGuaL1XNuiIGVEppzRG66pZ9zhHQDQvxxm9Rrryab/cYEgCwQA==";
                }
                else return false;
                return true;
            }

            if (AppInfoCurrentName == "CODi Connect")
            {
                SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = false;
                SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = false;
                RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = false;
                SnmpManager1 = new SnmpManager();
                SmartDockSDK.Instance = new SmartDockSDK();
                RestfulAPI_SimDatabase.SimulationDatabase.DockName = "Dock";
                RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLzq/qW8DpRtGhAVraPhkpVXLYpR1rQQD7c4jCgV/c+xxbDUmYvMfmNB5KrsMlTXcobJ9WA5lP/gNR4NfHWWqQ8l81CD620YIiynOMD5J5lt1r25lidtI/yuUTpGaeofdftFoQ5hj+DAZgyd/QsWnIdXhbbSYqsDEguy53ab3ciNdZCAGmEbZoeGDp4UfEUfROMKpjMX/UxIejrx5+dDhRlNNjQXLe4AW1fOHhme+aetSOVG3BSjTuEyWFJ0ZxnPX3SeZjIHHIcsoey0MozMY8m5caB2fmbDwrxv5s/ZmcdYth1U/nH4UD7D+l16J3K6nUPH0PmhTNd2UA9I79kwNedWalBQ2vs7+6vmbgfcjMhHtpW5nS4U3V0KHkzsXGvP3R0kdb1On37MDXKjhyZ0GPRG2HycTIIOsk80efDKKuKjJSQyBgkDOECk7N4zyP+aNF4tF6l4WnJ+4KjBgQXHaB7egtO7uuS9DP4wKgVVFnjvE2i3mXs6w8YxC4hkKV6OPoaVupuu+w3Kz5gR58RVCeOvBaPtLb9V38zmMiYb4PnKbb0ldIaqJ5Nsd8IuCjeNLEsjDLUdC1gPUb=";
                if (AssemblyDescriptionString == "The Dock App")
                {
                    SystemCFGString = "mHSlFT5XPxBFfOI+38YL184ZgkZviMuwVC65GSeZ8ACmruCLN3BBomddDLu6IA51I2Bb5WJnm3A5nEWnprJIGGXzlRCvvDUAHSj2e0AuBbeYXQkc+vbCXSGAu4x8iTncIjz2fXolP91MLWutM9AKEpSsTfdoQpS15tILeWfiXG/9sMaB0vLTPHGDkPonhf7roeAJ/d42TW4NqKZyS7IIqdEFtxRMl/Pin+jt9ptahPoMKlNzbSE0b3DVSz3N/1UwnOpNlzI0Yif3DLOkIpRC/yDujG9cx8chian13wqscVkZxrNOSACIDXEXeoRJx+G25VZ1g1CCqwvkjIO+FDJX+Q==";
                }
                else if (AssemblyDescriptionString == "The Docks App")
                {
                    SystemCFGString = "CHgaCfI3Gp4XbgGy6EsAYRkaRO+i85NJ304JuBAa7xQJGnBiNuVqEAPk+SP/unUaNWhXGhNwINDbeNsiOq1jNm744wvDU4Kg98DUOq4nf5//mQ3sl5EAvKJyVu33c6qcXzw9snDFUHSdMAKLEXonYa1PpBRO4nPZsn4pl6RtWGB8kYgMuKa0Uqs4EO7FdFhfokJx1Z5qEGDxqfi2I2YHW4kGPQUo/lF0GTC+aGKoy4OMD04Z8x2mrdvPpZNCbdXWKBZNKK4lTtjSRDMm5R6zfVEjmv53PFwqU44GrBXDTQK8PjLH+qx1k3mchdurLBbYNz8QoqeNehidqMKtt/97bg==";
                }
                else return false;
                return true;
            }

			if (AppInfoCurrentName == "TCONNECT")
			{
				SmartDockDeploymentApp.Utils.PinCheck.ForcePinCheck = false;
				SmartDockDeploymentApp.Utils.PinCheck.PindToConnectCheck = false;
				RestfulAPI_SimDatabase.SimulationDatabase.PindToConnectCheck = false;
				RestfulAPI_SimDatabase.SimulationDatabase.IPV6Enable = false;
				SnmpManager1 = new SnmpManager();
				SmartDockSDK.Instance = new SmartDockSDK();
				RestfulAPI_SimDatabase.SimulationDatabase.DockName = "TCONNECT";
				RestfulAPI_SimDatabase.SimulationDatabase.Public_Key_Pem_For_License = "cH2jaWpUmirnGnBTj06+nI4aEeCViSLxv/hM6BcHxKeKMltRwgcCPLOoF5tHQD8b3oHsD/p+kwdNWiQiVxjQB9neDF2l4AIr2pT6CPpS46cLmbc9TIF93lXdcOqXheddwqRU8BgHb/KYVgRisZP+3EA0dUMHmdc2R9Cou0jXcb7knxFzb42BG0F3RMrrDobPSvymnVV0Y6RPfXlJ85Mwk37ofb7xWrSgN9Q4DtazeEzs7y7pHnHOAJNlhFmBIEIZbGYNLswSU58zZr/tPlKQ2e19QZHu5Rx7Av96PLRPOkv45HZ2hEVi6QRsBaUt1jxRUPOmxiNgVA2jOcyJhhp6oqJ2j69sdS9ViPgC1HCSl4AWTD9TdZI1jcA0tQH6RUS0R4DGLN5Y98SrZI/fbkDA9Pa9yT3lO16EOaKEwmb3WNohg+01phcVwaMhTcdI98q2R1szKntCJ5LLTEfTH0L/1SXgdO7A+kgls8qRX8hS4R6V7v3UT/7y8EKG7B0pC1rJ4U/61wp+lteftMcB0h0JRgl/V3TDRn/9sXg9WcFj+XRqamyRYHqSbXvI7ODY7bKUrUePn1EyEbo8coUtmL8Bng7BmQiwZTRgkMUJsZ9qPEe=";
				if (AssemblyDescriptionString == "The Dock App")
				{
					SystemCFGString = "flddYZy23u6G1DsAQp7BaRp1wDY66cpkBKCaHDbbRhgDHM33SDcO4rpa16sgiWDnIvxXxQRsZ1g+q3Kgs4oL/ciC011K1cu+or+NbLiW6f0E0mOMmP4i+aqs/WDcCFjo70chPqNjuKBGrtx8g3dyP0SHHQ4dYnA+WYou9fAqltp6ohgn4I1C+oja0rKXPXh+A208pMOujE0mFhVcMNfNfBFtpB01lW4Gx1ipobne2BNby4S9gtHFe+NwgvaH2XfQs/gU4ih2r1wMeu8Wcv7jY50qQSYUcGNl7frS52/D/7lG7PGR8SdCXWvgQLW6SUoT6uer783Iyp58Xi32IkDgoQ==";
				}
				else if (AssemblyDescriptionString == "The Docks App")
				{
					SystemCFGString = "eFbWlswrk2jhdBkGaup50T9se+A5HMQAoELtil4n6IN0iWAbYq54yblwur7PfzItq2bfa28RlM/2S6AGsEHU5KVqBKbd2776aW+eQYQm8RCDX9eQ9RO5k+8k8Smh6rMnZp1iqez9eWSHB/RO4RKJVOun5a+J4uNU5a+pUC34PE5jT7CQaQsR+TutNHcm0WTVQVjS1Fe30Qq/PNDoMYTWZEvFtDmFBjG6dRx2mCh7qB5dkvifPf0QZnKr/KJX1ZgTmzqMAhP3HOOGjf5wZ1HRj8CUFvh1UqIkXVOoej1yrBFWTnkTZocZwO3fzLhx2qWK5WivFxC/FCJpan8YOkQBWg==";
				}
				else return false;
				return true;
			}

			else return false;
        }
        
        /// <summary>
        /// Returns a JSON text with the welcome-page text and layout values. An unmatched app name
        /// returns an empty string, not JSON. The variant check for "The OTSS App" needs
        /// AssemblyDescriptionString, so InitialBrandManager must have run.
        /// </summary>
        public static string Get_WelcomPageWording()
        {
            string result = "";

            if (AppInfo.Current.Name == "DockNavi APP")
            {
                if (AssemblyDescriptionString == "The OTSS App")
                {
                    // In a verbatim string, \r\n stays as backslash characters. The JSON reader
                    // turns them into a line break, so Wording_1 shows on two lines.
                    result =
@"{
  ""HeaderTitle"": ""DockNavi"",
  ""Wording_1"": ""Effortless Management,\r\nHundreds in Control."",
  ""Wording_2"": ""Manage all devices in the same network segment."",
  ""Wording_3"": ""DockNavi is a software for efficient docking station management."",
  ""WelcomGridColumnDefinitions_1"": 699,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""0, 5, 10, 0"",
  ""ImgLogo_Width"": 230,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#0C3E51""
,
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
                }
                else
                {
                    result =
@"{
  ""HeaderTitle"": ""DockNavi"",
  ""Wording_1"": ""Effortless Management,\r\nHundreds in Control."",
  ""Wording_2"": ""Manage all devices in the same network segment."",
  ""Wording_3"": ""DockNavi is a software developed by ElteMex Technology Co., Ltd.\r\nfor efficient docking station management."",
  ""WelcomGridColumnDefinitions_1"": 699,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""0, 5, 10, 0"",
  ""ImgLogo_Width"": 230,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#0C3E51""
,
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
                }
            }
            else if (AppInfo.Current.Name == "DockMate")
            {
                result =
@"{
  ""HeaderTitle"": ""DockMate"",
  ""Wording_1"": ""Intelligent Docking Management,\r\nSimplified. Centralized. Secure."",
  ""Wording_2"": ""Full control over docks in the same LAN segment"",
  ""Wording_3"": ""DockMate is a software solution developed by Corvane Labs for streamlined management of Intelligent docking stations."",
  ""WelcomGridColumnDefinitions_1"": 900,
  ""Img_Logo_White_VerticalOptions"": ""Start"",
  ""Img_Logo_Margin"": ""10, 10, 20, 10"",
  ""ImgLogo_Width"": 210,
  ""ImgLogo_Height"": 60,
  ""APP_Color"": ""#5FACC5""
,
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
            }
            else if (AppInfo.Current.Name == "DalraTra.com Smart Dock Manager")
            {
                result =
@"{
  ""HeaderTitle"": ""DalraTra.com Smart Dock Manager"",
  ""Wording_1"": ""Monitor. Manage. Update."",
  ""Wording_2"": ""Discover Docking Stations across your network."",
  ""Wording_3"": ""Smart Dock Manager is DalraTra.com's Smart Docking Station management software, designed for use with compatible models."",
  ""WelcomGridColumnDefinitions_1"": 900,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""0, 5, 10, 0"",
  ""ImgLogo_Width"": 230,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#001E60"",
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
            }
            else if (AppInfo.Current.Name == "NAVI DECK")
            {
                result =
@"{
  ""HeaderTitle"": ""NAVI DECK"",
  ""Wording_1"": ""Effortless Management,\r\nHundreds in Control."",
  ""Wording_2"": ""Manage all devices in the same network segment."",
  ""Wording_3"": ""NAVI DECK is a software for efficient docking station management."",
  ""WelcomGridColumnDefinitions_1"": 699,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""0, 5, 10, 0"",
  ""ImgLogo_Width"": 230,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#2196f3""
,
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
            }
            else if (AppInfo.Current.Name == "CODi Connect")
            {
                // The header text differs from the app name matched above. Only
                // AppInfo.Current.Name selects this block.
                result =
    @"{
  ""HeaderTitle"": ""Nexora Connect"",
  ""Wording_1"": ""Simplified Docking, Enterprise Control"",
  ""Wording_2"": ""Seamlessly manage all Nexora Smart Docks across your network segment."",
  ""Wording_3"": ""Nexora Connect is an enterprise-grade software designed to give IT teams effortless visibility and control over their docking stations - ensuring productivity, security, and reliability at scale."",
  ""WelcomGridColumnDefinitions_1"": 699,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""-55, 15, -55, 0"",
  ""ImgLogo_Width"": 240,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#000000""
,
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""true""
}";
            }
            else if (AppInfo.Current.Name == "TCONNECT")
            {
                // HeaderTitle is a single space, not empty. IsShowFormTitle also returns false for
                // this brand, and PageSelectLineVisable is "false" here only.
                result =
		@"{
  ""HeaderTitle"": "" "",
  ""Wording_1"": ""Easily & Seamlessly
Control Your Workspaces"",
  ""Wording_2"": ""USB-C Smart Docking Station with Remote Management"",
  ""Wording_3"": ""TConnect is developed by ObdaLor for smart and efficient
docking station management and control."",
  ""WelcomGridColumnDefinitions_1"": 750,
  ""Img_Logo_White_VerticalOptions"": ""End"",
  ""Img_Logo_Margin"": ""30, 5, 50, 0"",
  ""ImgLogo_Width"": 320,
  ""ImgLogo_Height"": 70,
  ""APP_Color"": ""#185899"",
  ""BtnClick_Color"": ""#FFFFFF"",
  ""PageSelectLineVisable"": ""false""
}";
            }

            // APP_Color in this JSON is later read through
            // UserInterfaceFunction.WelcomPageWording1 and parsed with Color.FromArgb, so it must
            // stay a valid "#RRGGBB" or "#AARRGGBB" value.
            return result;
        }
        /// <summary>
        /// Returns an empty string, meaning no image, only for DockNavi with the "The OTSS App"
        /// variant. Every other case uses the same file name.
        /// </summary>
        public static string Get_Img_Logo_White_Source()
        {
            string result = "";
            if ((AppInfo.Current.Name == "DockNavi APP") && (AssemblyDescriptionString == "The OTSS App"))
            {
                // No Image
            }
            else
            {
                result = "img_logo_white.png";
            }

            return result;
        }

        /// <summary>
        /// DalraTra.com and NAVI DECK share one margin. Every other name, including unknown ones,
        /// falls to the last branch.
        /// </summary>
        public static Thickness Get_Img_Logo_App_Margin()
        {
            if (AppInfo.Current.Name == "DalraTra.com Smart Dock Manager")
            {
                return new Thickness(0, 10, 10, 10);
            }
            if (AppInfo.Current.Name == "NAVI DECK")
            {
                return new Thickness(0, 10, 10, 10);
            }
            else
            {
                // The two-argument Thickness sets left and right to -29 and top and bottom to 10.
                // The negative value pulls the logo 29 units past both sides.
                return new Thickness(-29, 10);
            }
        }
        /// <summary>
        /// Both out values are assigned on every path.
        /// </summary>
        public static void Get_Img_WhiteLogo_HorizontalOptions(out LayoutOptions layoutOptions, out Thickness thickness)
        {
            if (AppInfo.Current.Name == "DalraTra.com Smart Dock Manager")
            {
                layoutOptions = LayoutOptions.Start;
                // Means 24 on left and right and 37 on top and bottom. TCONNECT keeps the sides
                // and top but sets the bottom to 0.
                thickness = new Thickness(24, 37);
            }
            else if (AppInfo.Current.Name == "TCONNECT")
            {
                layoutOptions = LayoutOptions.End;
                thickness = new Thickness(24, 37, 24, 0);
            }
            else
            {
                layoutOptions = LayoutOptions.End;
                thickness = new Thickness(24, 37);
            }
        }
        /// <summary>
        /// Exactly one of the two logos is visible: the second logo only for TCONNECT, the first
        /// for every other name.
        /// </summary>
        public static void Get_Img_Logo_App_Visable(out bool img_Logo_App_Vis, out bool img_Logo_App2_Vis)
        {
            img_Logo_App_Vis = true;
            img_Logo_App2_Vis = false;
            
            if (AppInfo.Current.Name == "TCONNECT") {
                img_Logo_App_Vis = false;
                img_Logo_App2_Vis = true;
            } 
        }

        /// <summary>
        /// For TCONNECT, all values are larger and the button gets a 38-unit top margin as well as
        /// the shared 38-unit bottom margin.
        /// </summary>
        public static void Get_btn_WelcomPageStart_Param(out int cornerRadius, out int fontSize, out int width, out int height, out Thickness thickness)
        {
            if (AppInfo.Current.Name == "TCONNECT")
            {
                cornerRadius = 24;
                fontSize = 22;
                width = 152;
                height = 52;
                thickness = new Thickness(0, 38, 0, 38);
            }
            else
            {
                cornerRadius = 4;
                fontSize = 16;
                width = 122;
                height = 37;
                thickness = new Thickness(0, 0, 0, 38);
            }     
        }
        /// <summary>
        /// Only DalraTra.com uses the second notice key. Both keys must exist in App.LocManager.
        /// </summary>
        public static string GetDeleteDeviceNoticeString()
        {
            if (AppInfo.Current.Name == "DalraTra.com Smart Dock Manager") { 
                return App.LocManager["DevicePage_DeleteDeviceNotice2"];
            }
            return App.LocManager["DevicePage_DeleteDeviceNotice"];
        }
        /// <summary>
        /// Returns resource key names, not colour values, so the names must exist as resources.
        /// </summary>
        public static void GetPageSwitchColor (out string labColor, out string entryColor)
        {
            if (AppInfo.Current.Name == "NAVI DECK")
            {
                labColor = "Greyscale500";
                entryColor = "Greyscale400";
            }
            else
            {
                labColor = "Greyscale300";
                entryColor = "Greyscale50";
            }
        }
        /// <summary>
        /// Must run after InitialBrandManager has returned true; otherwise SystemCFGString has not
        /// been set.
        /// </summary>
        public static bool InitialSystemConfig()
        {
            if ((AppInfo.Current.Name == "DockNavi APP") && (AssemblyDescriptionString == "Eltemex App"))
            {
                var result = DeviceModelHelper.SystemConfigInitial(SystemCFGString);
                // Assigned after SystemConfigInitial, so for this brand and variant the list
                // becomes every DeviceModel except Unknown, whatever that call left in
                // Enable_Model. The result of SystemConfigInitial is still returned.
                DeviceModelHelper.Enable_Model = Enum.GetValues(typeof(DeviceModel)).Cast<DeviceModel>().ToList();
                DeviceModelHelper.Enable_Model.Remove(DeviceModel.Unknown);
                return result;
            }
            else
            {
                return DeviceModelHelper.SystemConfigInitial(SystemCFGString);
            }

        }
        /// <summary>
        /// Outside TCONNECT, this reads APP_Color from UserInterfaceFunction.WelcomPageWording1, so
        /// that object must be filled before this is called.
        /// </summary>
        public static void Get_SettingPage_Param(out string color, out int powerSavingBTNCorRat, out string nonSeleceFontColor)
        {
            if (AppInfo.Current.Name == "TCONNECT")
            {
                color = "#FFFFFFFF";
                powerSavingBTNCorRat = 22;
                nonSeleceFontColor = "#FFFFFFFF";
            }
            else
            {
                // An ARGB value with alpha 00, so it is fully transparent. "#FFFFFFFF" is opaque
                // white.
                color = "#00000000";
                powerSavingBTNCorRat = 6;
                nonSeleceFontColor = UserInterfaceFunction.WelcomPageWording1.APP_Color;
            }
        }
        /// <summary>
        /// The two branches swap roles. TCONNECT fills the custom-update button with the brand
        /// colour and white text, while the others use a transparent background with brand-coloured
        /// text.
        /// </summary>
        public static void Get_FirmwarePage_Param(out string nonSeleceFontColor, out string custUpdateBackColor, out string custUpdateFontColor)
        {
            if (AppInfo.Current.Name == "TCONNECT")
            {
                nonSeleceFontColor = "#FFFFFFFF";
                custUpdateBackColor = UserInterfaceFunction.WelcomPageWording1.APP_Color;
                custUpdateFontColor = "#FFFFFFFF";
            }
            else
            {
                nonSeleceFontColor = UserInterfaceFunction.WelcomPageWording1.APP_Color;
                custUpdateBackColor = "#00000000";
                custUpdateFontColor = UserInterfaceFunction.WelcomPageWording1.APP_Color;
            }
        }
        public static bool IsShowFormTitle()
        {
            if (AppInfo.Current.Name == "TCONNECT")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the cached name, so it returns 0.8 until InitialBrandManager has run, even for
        /// DalraTra.com or DockMate.
        /// </summary>
        public static double GetDeviceListModelWidth()
        {
            if (AppInfoCurrentName == "DalraTra.com Smart Dock Manager")
            {
                return 1.5;
            }
            if (AppInfoCurrentName == "DockMate")
            {
                return 1.5;
            }
            return 0.8;
        }
        public static string Get_LeftSideBackImg()
        {
            string result = "";
            if (AppInfo.Current.Name == "TCONNECT")
            {
                result = "mainpagebg.png";
            }
            else
            {
                result = "img_welcome.png";
            }
            return result;
        }
        /// <summary>
        /// For TCONNECT, APP_Color must parse with Color.FromArgb. For the others, #9E9E9E is used
        /// when the Greyscale500 resource lookup returns null.
        /// </summary>
        public static Color GetDeleteBackColor()
        {
            Color result;
            if (AppInfo.Current.Name == "TCONNECT") {
                result = Color.FromArgb(UserInterfaceFunction.WelcomPageWording1.APP_Color);
            } else {
                result = ViewModels.Device.DevicesViewModel.Get_Resources_Color("Greyscale500") ?? Color.FromArgb("#9E9E9E");
            }
            return result;
        }
    }
}
