using ZallaTia.Models;

namespace ZallaTia.Services
{
    public static class FWUpgradesService
    {
        /// <summary>
        /// One static store shared by every request; assigning it replaces the whole store.
        /// </summary>
        public static FWUpgrades FWUpgradeses { get; set; } = new FWUpgrades();
    }
}
