using Microsoft.AspNetCore.Mvc;
using System.Collections;
using System.Text;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class PortControlController : ControllerBase
    {
        /// <summary>
        /// DocksComboController reads this event's backing field by name through reflection.
        /// </summary>
        public static event GetDockStatusControlHandler? OnGetDockStatusControl;
        /// <summary>
        /// Handlers receive the DockStatusControl JSON for every dock. The handler clears
        /// PortControlLockManager.IsBusy when it is done.
        /// </summary>
        public static event RestPortControlEventHandler? RestPortControlEventHandler1;
        /// <summary>
        /// Handlers receive the dock id and its DockStatusControl JSON. The handler releases the
        /// id in PortControlLockManager when it is done.
        /// </summary>
        public static event RestPortControlByIdEventHandler? OnRestPortControlById;

        [HttpGet]
        public IActionResult Get()
        {
            if (!RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable)
            {
                return StatusCode(404, "Not available");
            }

            try
            {
                return Ok(new { code = 0, content = OnGetDockStatusControl?.Invoke() ?? new List<object>() });
            }
            catch (Exception error)
            {
                return BadRequest(error.Message);
            }
        }

        [HttpPost]
        public async Task<IActionResult> Post()
        {
            if (!RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable)
            {
                return StatusCode(404, "Not available");
            }

            if (PortControlLockManager.IsBusy)
            {
                return StatusCode(503, "Busy");
            }

            string body = await ReadBodyAsync();
            if (string.IsNullOrEmpty(body))
            {
                return BadRequest("Body is empty");
            }

            if (RestPortControlEventHandler1 == null)
            {
                return Ok(new { result = "no_subscriber" });
            }

            if (!PortControlLockManager.TryMarkBusy())
            {
                return StatusCode(503, "Busy");
            }
            RestPortControlEventHandler1(body);
            return Ok(new { result = "success" });
        }

        [HttpPost("{id}")]
        public async Task<IActionResult> PostById(string id)
        {
            if (!RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable)
            {
                return StatusCode(404, "Not available");
            }

            if (PortControlLockManager.IsDeviceBusy(id))
            {
                return StatusCode(503, "Busy");
            }

            string body = await ReadBodyAsync();
            if (string.IsNullOrEmpty(body))
            {
                return BadRequest("Body is empty");
            }

            if (OnRestPortControlById == null)
            {
                return Ok(new { result = "no_subscriber" });
            }

            if (!PortControlLockManager.AcquireDevice(id))
            {
                return StatusCode(503, "Busy");
            }
            OnRestPortControlById(id, body);
            return Ok(new { result = "success" });
        }

        private async Task<string> ReadBodyAsync()
        {
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public delegate IList GetDockStatusControlHandler();
        public delegate void RestPortControlEventHandler(string dockStatusControlJson);
        public delegate void RestPortControlByIdEventHandler(string id, string dockStatusControlJson);
    }
}
