using SmartDockShared.Http;
using SmartDockShared.Http.Response;
using System.Linq;
using System.Threading.Tasks;

namespace SmartDockShared.Models
{
    public partial class Uplink
    {
        /// <summary>
        /// Removes this uplink from the local database only. It does nothing if the object is
        /// already gone.
        /// </summary>
        internal async Task DeleteAsync()
        {
            if (!IsValid)
                return;

            await Realm.WriteAsync(() =>
            {
                // Checked again inside the transaction, because another write can remove the
                // object after the first check.
                if (!IsValid)
                    return;

                Realm.Remove(this);
            });
        }

        /// <summary>
        /// Syncs name, primary and secondary dock, and membership from cloud data. Example: local
        /// docks {A,B} and data docks {B,C} detach A and attach C.
        /// </summary>
        internal async Task UpdateDataAsync(UplinkData data)
        {
            if (!IsValid)
                return;

            var docks = Docks.ToList();
            var docksId = docks.Select(item => item.Id);
            var dataDocksId = data.docks.Select(item => item.id);
            var deleteIds = docksId.Except(dataDocksId);
            var addIds = dataDocksId.Except(docksId);
            // Returns early to skip a write transaction when nothing differs.
            if (Name == data.name &&
                PrimaryDevice?.Id == data.priUplinkID &&
                SecondaryDevice?.Id == data.secUplinkID &&
                !deleteIds.Any() &&
                !addIds.Any())
                return;

            // Throws if the uplink belongs to no site. Primary and secondary are looked up among
            // that site's docks and become null when not found.
            var siteDocks = Parent.First().Docks.ToList();
            await Realm.WriteAsync(() =>
            {
                if (!IsValid)
                    return;

                Name = data.name;

                // Membership is the Dock.Uplink backlink, so it changes by setting each dock's
                // Uplink.
                foreach (var item in docks.Where(item => deleteIds.Contains(item.Id)))
                    item.Uplink = null;

                foreach (var item in siteDocks.Where(item => addIds.Contains(item.Id)))
                    item.Uplink = this;

                PrimaryDevice = siteDocks.FirstOrDefault(item => item.Id == data.priUplinkID);
                SecondaryDevice = siteDocks.FirstOrDefault(item => item.Id == data.secUplinkID);
            });
        }

        public async Task FetchDataAsync()
        {
            var data = await CloudRest.GetUplink(Id);
            await UpdateDataAsync(data);
        }

        internal async Task SendRemoveAsync()
        {
            if (!IsValid)
                throw new System.InvalidOperationException("The data is invalid.");

            // The cloud delete runs first. If it throws, the local row is kept.
            await CloudRest.DeleteUplink(Id);
            await DeleteAsync();
        }
    }
}
