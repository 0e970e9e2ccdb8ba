namespace ZallaTia.Models
{
    /// <summary>
    /// Reply shape of the /Sitemqttcerts endpoint and the store of the MQTT client certificate
    /// made for each bound dock (entityID is the dock's id).
    /// </summary>
    public class Sitemqttcerts
    {
        public int code { get; set; }
        public List<MQTT_Certs> content { get; set; } = new List<MQTT_Certs>();

        public MQTT_Certs GetCertFromHashString(string hashString)
        {
            return content?.FirstOrDefault(c => string.Equals(c.CertHashString, hashString, StringComparison.OrdinalIgnoreCase));
        }

        public void RemoveEntityID(string entityID)
        {
            content?.RemoveAll(c => c.entityID == entityID);
        }

        public void ClearAllContent()
        {
            content?.Clear();
        }

        public void AddCertToContent(MQTT_Certs cert)
        {
            content ??= new List<MQTT_Certs>();
            content.Add(cert);
        }
    }

    public class MQTT_Certs
    {
        public string certificatePem { get; set; }
        public string entityID { get; set; }
        public string href { get; set; }
        public string id { get; set; }
        public string privateKey { get; set; }
        public string publicKey { get; set; }
        public string siteID { get; set; }
        public string thingName { get; set; }
        public string CertHashString { get; set; }
    }
}
