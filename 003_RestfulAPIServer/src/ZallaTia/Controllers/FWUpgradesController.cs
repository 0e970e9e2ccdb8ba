using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZallaTia.Models;
using ZallaTia.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]

    public class FWUpgradesController : ControllerBase
    {
        public FWUpgradesController()
        {

        }

        /// <summary>
        /// Path form, /FWUpgrades/{id}. The query form below performs the same lookup under the
        /// same private semaphore.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<Schedule>> Get(string id)
        {
            await semaphore.WaitAsync();

            try
            {
                FWUpgrades fWUpgrades = new FWUpgrades();

                var fWUpgrade = FWUpgradesService.FWUpgradeses.content?.FirstOrDefault(d =>
                            d.id == id);

                // Returning inside the try still releases the semaphore through finally.
                if (fWUpgrade == null) return NotFound("No matching fWUpgrades found");

                // The match is added only if the new wrapper already has a content list.
                fWUpgrades.content?.Add(fWUpgrade);
                return Ok(fWUpgrades);
            }
            catch (Exception)
            {

                return NotFound("FWUpgrades fail");
            }
            finally
            {
                semaphore.Release();
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetFWUpgrades()
        {
            // Only a query whose first parameter is id= is looked up. Other parameters, or id in a
            // later position, give 404.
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
                    FWUpgrades fWUpgrades = new FWUpgrades();

                    var fWUpgrade = FWUpgradesService.FWUpgradeses.content?.FirstOrDefault(d =>
                                    d.id == deviceKey);

                    if (fWUpgrade != null)
                    {
                        fWUpgrades.content?.Add(fWUpgrade);
                        return Ok(fWUpgrades);
                    }

                    return NotFound("No matching fWUpgrades found");
                }
                catch (Exception)
                {

                    return NotFound("No matching fWUpgrades found");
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

            return NotFound("No matching FWUpgradeses found");
        }

        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

    }
}
