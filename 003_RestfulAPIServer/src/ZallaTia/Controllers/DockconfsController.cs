using ZallaTia.Models;
using ZallaTia.Services;
using Microsoft.AspNetCore.Mvc;
using RestfulAPI_SimDatabase;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]

    public class DockconfsController : ControllerBase
    {
        private Dockconfs Dockconfs = new Dockconfs();
        public DockconfsController()
        {

        }

        /// <summary>
        /// Handlers receive the dock ID and the caller IP. They run synchronously while the shared
        /// semaphore is held, so a slow handler delays dock and dock-config lookups.
        /// </summary>
        public delegate void RestDockconfsEventHandler(string dockID, string clientIP);
        public static event RestDockconfsEventHandler? RestDockconfsEventHandler1;

        [HttpGet]
        public async Task<IActionResult> GetFWUpgrades()
        {

            // Dispatch uses the raw query string. Only a query that begins with dockID= is
            // filtered; any other first parameter falls through to NotFound.
            if (Request.QueryString.Value == null)
            {
                return NotFound("Request value is null.");
            }
            else if (Request.QueryString.Value.StartsWith("?dockID="))
            {
                // This lock is shared with DocksController, so dock lookups and dock-config
                // lookups never overlap.
                await DocksController.semaphore.WaitAsync();

                try
                {
                    string dockID = Request.Query["dockID"].FirstOrDefault();
                    var dockconf = Services.DockconfsService.Dockconfses.content?.FirstOrDefault(d => d.dockID == dockID);

                    if (dockconf != null)
                    {
                        if (!string.IsNullOrEmpty(dockID))
                        {
                            if (RestDockconfsEventHandler1 != null)
                            {
                                string ipAddr = "";

                                try
                                {
                                    // When RemoteIpAddress is null, ipAddr becomes null rather
                                    // than an empty string.
                                    ipAddr = this.HttpContext.Connection.RemoteIpAddress?.ToString();
                                }
                                catch { }

                                RestDockconfsEventHandler1(dockID, ipAddr);
                            }
                        }

                        // Apart from the null case, the wrapper is cleared and reset to code 0, so
                        // the reply holds exactly one config.
                        if (Dockconfs == null)
                        {
                            Dockconfs = new Dockconfs();
                        }
                        else
                        {
                            if (Dockconfs.content == null)
                            {
                                Dockconfs.content = new List<Dockconf>();
                            }

                            Dockconfs.content.Clear();
                            Dockconfs.code = 0;
                        }

                        // The idle time and ethStatus are overwritten on the found entry just
                        // before it is returned.
                        dockconf.idleTimeInSec = SimulationDatabase.Server_Data_DockNavi1.IdlingTime;
                        dockconf.ethStatus = 0;

                        Dockconfs.content?.Add(dockconf);

                        return Ok(Dockconfs);
                    }

                    return NotFound("No matching dockconfs found");
                }
                catch (Exception)
                {

                    return NotFound("No matching dockconfs found.");
                }
                finally
                {
                    DocksController.semaphore.Release();
                }
            }
            else if (Request.QueryString.Value == "")
            {
                // An empty query string returns the whole service collection, unfiltered.
                return Ok(Services.DockconfsService.Dockconfses);
            }


            return NotFound("No matching sitemqttcerts found");
        }
    }

}
