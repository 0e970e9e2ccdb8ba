using Realms;
using SmartDockShared.Http.Response;
using SmartDockShared.Http.Request;
using SmartDockShared.Http;
using System.Linq;

namespace SmartDockShared.Models
{
    public partial class Uplink : RealmObject
    {
        [PrimaryKey, Preserve]
        public string Id { get; internal set; }

        [Preserve]
        public string Name { get; private set; }

        [Preserve]
        public Dock PrimaryDevice { get; private set; }

        [Preserve]
        public Dock SecondaryDevice { get; private set; }

        /// <summary>
        /// Computed from Dock.Uplink and read-only. Membership changes by setting each dock's
        /// Uplink.
        /// </summary>
        [Backlink(nameof(Dock.Uplink)), Preserve]
        public IQueryable<Dock> Docks { get; }

        /// <summary>
        /// Sites whose Uplinks list holds this uplink. UpdateDataAsync uses the first one.
        /// </summary>
        [Backlink(nameof(Site.Uplinks)), Preserve]
        public IQueryable<Site> Parent { get; }

        [Preserve]
        public Uplink()
        {
        }
    }
}
