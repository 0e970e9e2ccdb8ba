using Microsoft.AspNetCore.Mvc;
using System.Collections;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class ConnectedDocksController : ControllerBase
    {
        /// <summary>
        /// Shared by all requests, so a GET that arrives while another runs gets 503.
        /// </summary>
        public static bool IsBusy { get; set; } = false;

        /// <summary>
        /// DocksComboController reads this event's backing field by name through reflection.
        /// </summary>
        public static event GetConnectedDocksHandler? OnGetConnectedDocks;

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

            IsBusy = true;
            try
            {
                // With no subscriber the reply is still code 0, with an empty list.
                return Ok(new { code = 0, content = OnGetConnectedDocks?.Invoke() ?? new List<object>() });
            }
            catch (Exception error)
            {
                return BadRequest(error.Message);
            }
            finally
            {
                // Runs after an exception too, so a failed call never leaves the endpoint busy.
                IsBusy = false;
            }
        }

        public delegate IList GetConnectedDocksHandler();
    }
}
