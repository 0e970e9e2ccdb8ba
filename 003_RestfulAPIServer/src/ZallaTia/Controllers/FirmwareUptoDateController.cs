using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")] 
    public class FirmwareUptoDateController : ControllerBase
    {
        public static bool IsBusy { get; set; } = false;
        public static event FirmwareUpgradeHandler? OnFirmwareUpgrade;

        [HttpPost] 
        public async Task<IActionResult> Post([FromQuery] bool silentMode = true)
        {
            if (!RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable)
            {
                return StatusCode(404, "Not available");
            }

            if (IsBusy)
            {
                return StatusCode(503, "Busy");
            }
            else
            {
                IsBusy = true;

                try
                {
                    if (OnFirmwareUpgrade != null)
                    {
                        string result = "no_subscriber";

                        // Subscribers are awaited one after another, not in parallel. The reply
                        // carries only the last handler's result, and an exception from any
                        // handler skips the remaining ones and returns 500.
                        foreach (FirmwareUpgradeHandler handler in OnFirmwareUpgrade.GetInvocationList())
                        {
                            result = await handler.Invoke(silentMode);
                        }

                        return Ok(new { result = result });
                    }

                    return Ok(new { result = "no_subscriber" });
                }
                catch (Exception error)
                {
                    return StatusCode(500, error.Message);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        public delegate Task<string> FirmwareUpgradeHandler(bool silentMode);
    }
}
