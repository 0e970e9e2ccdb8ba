using ZallaTia.Models;

namespace ZallaTia.Services
{
    public static class SitemqttcertsService
    {
        /// <summary>
        /// One instance for the whole process; setting it replaces it for every caller.
        /// </summary>
        public static Sitemqttcerts Sitemqttcertses { get; set; } = new Sitemqttcerts();
    }
}
