using ZallaTia.Models;

namespace ZallaTia.Services
{
    public static class DockconfsService
    {
        /// <summary>
        /// One static store shared by every request; assigning it replaces the whole store.
        /// </summary>
        public static Dockconfs Dockconfses { get; set; } = new Dockconfs();
    }
}
