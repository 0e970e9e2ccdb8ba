using ZallaTia.Models;
using RestfulAPI_SimDatabase;
using System.Collections.Generic;
namespace RestfulAPI_Server.Web.Services
{
    /// <summary>
    /// Fixed MQTT connection data built once, on first use of the class.
    /// </summary>
    public static class MqttinfoService
    {
        public static Mqttinfo Mqttinfo1 { get; set; }

        // static constructor to create some data when this service class is first loaded into memory
        static MqttinfoService()
        {
            // ServerIP, the topic root and the uplink group are read only at that moment; later
            // changes are not seen. With topic root "r" and group "g", the command endpoint is
            // "r/sites//uplinkgroups/g/cmd" and the data endpoint ends in "/dt".
            Mqttinfo1 = new Mqttinfo
            {
                code = 0,
                content = new List<Mqtt_Information>
                {
                    new Mqtt_Information
                    {
                        uri = RestfulAPI_ServerIP.ServerIP.ToString(),
                        rootCA =  @"-----BEGIN CERTIFICATE-----
MIIDtzCCAp+gAwIBAgIUSdxHqzkqAdUaQj20sFv5fKHvN7swDQYJKoZIhvcNAQEL
BQAwazERMA8GA1UECgwIR29vZCBXYXkxLTArBgNVBAMMJHRlc3QuaW50ZXJuYWwu
c21hcnRkb2NrLmFwaW9saW5rLmNvbTEnMCUGCSqGSIb3DQEJARYYcm9vdGFkbWlu
QGdvb2R3YXkuY29tLnR3MB4XDTIyMDgzMDA2MjUxOFoXDTMyMDgyNzA2MjUxOFow
azERMA8GA1UECgwIR29vZCBXYXkxLTArBgNVBAMMJHRlc3QuaW50ZXJuYWwuc21h
cnRkb2NrLmFwaW9saW5rLmNvbTEnMCUGCSqGSIb3DQEJARYYcm9vdGFkbWluQGdv
b2R3YXkuY29tLnR3MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAp47p
U3j3KIIzYAqhTWdp2Xv3DtkIuU4j6QJl885RPngSxxujI0bjBSDxLX/YAACTWFVo
8Vbvvgfzfx15qGWVk9zvkLBUfilb9EVnpRCs1cjTQ8O4m5W3OYL8VX1AfZ9PZLP/
1byCKcXiuOuGGLFDHDLtJwRrOahV2nk+gIaFHQo+SVx0gzTAiuJvTItL6ysd2nKZ
lQHaSKfJ5OkagXJ2mUIgzK96ew2GpJ36xFfMkTBOduqCobSqCo2RSfZ5tydNZFiB
Tzi4Awn7hiGP81lZVPeiObwhMyrzXJqOYJ/NbFxiIiSukhsvFqMF3G4qbTKajsgU
ZHSpE2bmoenKLg59rQIDAQABo1MwUTAdBgNVHQ4EFgQUPpo9Ogftrk8GRIMZqXTJ
zBXY1eMwHwYDVR0jBBgwFoAUPpo9Ogftrk8GRIMZqXTJzBXY1eMwDwYDVR0TAQH/
BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAQEAFj4169HvTR7zIkP7iFGgCgdERp0v
2NX9D2uf/MWsa0hNUtN/jnIdlm+P/VtcNsh5vWTjvIiDxcVJb/MScD/A7G/xnbpg
IMnJ3tzDIK1tyHl2MQ3fj41KYgmBjDt0Kjqa9bWAFb8UKOM1nElfw/CA7mcIm6AN
UTaDVOhrZ5vgTukx843dr/kTtgLwWe48D30R2dkB0nPD++A8hLcOlVO6YyBKluwJ
majFlXXcR9T98MwWhusIlKH2MJePPt5guM7mXGjbi/EjOM4bfzgdnnefZJsLOijL
wLLthkxkxdzS382pOdezSSaYieyMVmrabdUi8IHpWDKTB1Hvxx4jLc0z0g==
-----END CERTIFICATE-----
",
                        topicRoot = SimulationDatabase.MQTTTopicRoot,
                        cmdEndpoint = SimulationDatabase.MQTTTopicRoot + "/sites//uplinkgroups/" + SimulationDatabase.Server_Data_DockNavi1.UplinkGroup + "/cmd",
                        dtEndpoint = SimulationDatabase.MQTTTopicRoot + "/sites//uplinkgroups/" + SimulationDatabase.Server_Data_DockNavi1.UplinkGroup + "/dt",
                    },
                }
            };
        }
    }
   
   
}
