using ZallaTia.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class DocksController : ControllerBase
    {
        private Docks Docks = new Docks();

        /// <summary>
        /// Raised with the matched dock before the response is built, while the semaphore is held.
        /// </summary>
        public delegate void RestDockEventHandler(Dock_Restful_API restDock);
        public static event RestDockEventHandler? RestDockEventHandler1;

        [HttpGet]
        public async Task<IActionResult> GetDocks()
        {
            // This is checked before the query string, so a missing store gives 404 for every
            // request.
            if(RestfulAPI_Server.Web.Services.DocksService.Docks1.content == null) return NotFound("Docks.content null.");

            if (Request.QueryString.Value == null)
            {
                return NotFound("Request is null.");
            }
            else if (Request.QueryString.Value.StartsWith("?bleMeshProfile.deviceKey="))
            {
                await semaphore.WaitAsync();

                try
                {
                    string deviceKey = Request.Query["bleMeshProfile.deviceKey"].FirstOrDefault();
                    // The device-key comparison is exact and case-sensitive. If keys repeat, the
                    // first match wins.
                    var dock = RestfulAPI_Server.Web.Services.DocksService.Docks1.content.FirstOrDefault(d =>
                                d.bleMeshProfile != null && d.bleMeshProfile.deviceKey != null && d.bleMeshProfile.deviceKey == deviceKey);


                    if (dock != null)
                    {
                        if (RestDockEventHandler1 != null)
                        {
                            if (dock != null)
                            {
                                RestDockEventHandler1(dock);
                            }
                        }

                        // Apart from the null case, the wrapper is cleared and reset to code 0, so
                        // the reply holds only the matched dock.
                        if (Docks == null)
                        {
                            Docks = new Docks();
                        }
                        else
                        {
                            if (Docks.content == null)
                            {
                                Docks.content = new List<Dock_Restful_API>();
                            }

                            Docks.content.Clear();
                            Docks.code = 0;
                        }

                        Docks.content?.Add(dock);

                        return Ok(Docks);
                    }

                    return NotFound("No matching Docks found");
                }
                catch (Exception)
                {

                    return NotFound("No matching Docks found");
                }
                finally
                {
                    semaphore.Release();
                }
            }
            else if (Request.QueryString.Value == "")
            {
                // Unlike the dock-config endpoint, an empty query does not list all docks.
                return NotFound("Request is empty.");
            }

            return NotFound("No matching Docks found");
        }

        /// <summary>
        /// Initial count 1 and maximum 1 make this act as a mutex. It is public because
        /// DockconfsController waits on it too.
        /// </summary>
        public static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
    }
}
