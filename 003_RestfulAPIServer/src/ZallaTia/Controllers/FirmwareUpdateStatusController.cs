using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")] 
    public class FirmwareUpdateStatusController : ControllerBase
    {
        /// <summary>
        /// Overlapping requests are refused with 503 rather than queued. The finally block clears
        /// the flag.
        /// </summary>
        public static bool IsBusy { get; set; } = false;
        /// <summary>
        /// With several subscribers attached, only the list from the last one invoked is returned.
        /// </summary>
        public static event GetFirmwareUpdateStatusHandler? OnGetFirmwareUpdateStatus;

       
        [HttpGet] 
        public IActionResult Get()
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
                    // Having no subscriber is not an error: the reply is code 0 with an empty
                    // list.
                    if (OnGetFirmwareUpdateStatus == null)
                    {
                        return Ok(new
                        {
                            code = 0,
                            content = new List<FWUpdateStatusDto>()
                        });
                    }

                    List<FWUpdateStatusDto> docksFW = OnGetFirmwareUpdateStatus();

                    return Ok(new
                    {
                        code = 0,
                        content = docksFW
                    });
                }
                catch (Exception error)
                {
                    return BadRequest(error.Message);
                }
                finally
                {
                    IsBusy = false;
                }
            }
          
        }

        public class FWUpdateStatusDto
        {
            public string id { get; set; }
            public float progress { get; set; }
            public string status { get; set; }
        }

        public delegate List<FWUpdateStatusDto> GetFirmwareUpdateStatusHandler();
    }
}
