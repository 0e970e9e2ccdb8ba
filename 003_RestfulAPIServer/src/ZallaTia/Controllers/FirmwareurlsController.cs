using ZallaTia.Models;
using ZallaTia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Options;
using RestfulAPI_Server.Web.Services;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZallaTia.Controllers
{
    /// <summary>
    /// Both actions use the semaphore declared below, which belongs to this controller and is not
    /// shared with the dock controllers.
    /// </summary>
    [ApiController]
    [Route("[controller]")]

    public class FirmwareurlsController : ControllerBase
    {
        public FirmwareurlsController()
        {

        }

        /// <summary>
        /// Path form, /Firmwareurls/{id}. The query form below performs the same lookup.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<FirmZIP>> Get(string id)
        {
            await semaphore.WaitAsync();

            try
            {
                Firmwareurls firmwareurls = new Firmwareurls();

                var firmwareurl = RestfulAPI_Server.Web.Services.FirmwareurlsService.Firmwareurls1.content?.FirstOrDefault(d =>
                            d.id == id);

                // Returning inside the try still releases the semaphore through finally.
                if (firmwareurl == null) return NotFound("No matching firmwareurls found");

                // The match is added only if the new wrapper already has a content list.
                firmwareurls.content?.Add(firmwareurl);
                return Ok(firmwareurls);
            }
            catch (Exception)
            {

                return NotFound("Firmwareurls fail.");
            }
            finally
            {
                semaphore.Release();
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetFWUpgrades()
        {
            // Only a query whose first parameter is id= is looked up. The match on id is exact and
            // case-sensitive.
            if (Request.QueryString.Value == null)
            {
                return NotFound("Request value is null.");
            }
            else if (Request.QueryString.Value.StartsWith("?id="))
            {
                await semaphore.WaitAsync();

                try
                {
                    string deviceKey = Request.Query["id"].FirstOrDefault();
                    Firmwareurls firmwareurls = new Firmwareurls();

                    var firmwareurl = RestfulAPI_Server.Web.Services.FirmwareurlsService.Firmwareurls1.content?.FirstOrDefault(d =>
                                    d.id == deviceKey);

                    if (firmwareurl != null)
                    {
                        firmwareurls.content?.Add(firmwareurl);
                        return Ok(firmwareurls);
                    }

                    return NotFound("No matching firmwareurl found");
                }
                catch (Exception)
                {

                    return NotFound("No matching firmwareurl found");
                }
                finally
                {
                    semaphore.Release();
                }
            }
            else if (Request.QueryString.Value == "")
            {
                // An empty query returns 404 instead of the full list.
                return NotFound("Request value is empty.");
            }

            return NotFound("No matching firmwareurl found");
        }

        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

    }
}
