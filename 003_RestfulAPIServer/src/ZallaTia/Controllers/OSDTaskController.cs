using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]

    public class OSDTaskController : ControllerBase
    {
        /// <summary>
        /// Handlers receive the raw body text. The body is not parsed or validated as JSON here.
        /// </summary>
        public delegate void RestOSDTaskEventHandler(string osdTaskJson);
        public static event RestOSDTaskEventHandler? OnOSDTaskReceived;
        public static bool IsBusy { get; set; } = false;

        [HttpPost]
        public async Task<IActionResult> Post()
        {
            if(! RestfulAPI_SimDatabase.SimulationDatabase.ExpoAPIEnable)
            {
                return StatusCode(404, "Not available");
            }
            
            // A second post while one is in progress gets 503. Every exit path clears the flag.
            if (IsBusy)
            {
                return StatusCode(503, "Busy");
            }
            else
            {
                IsBusy = true;

                try
                {
                    string body;
                    // The whole body is read into memory as UTF-8.
                    using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync();
                    }

                    // An empty body is rejected before any subscriber is called.
                    if (string.IsNullOrEmpty(body))
                    {
                        IsBusy = false;
                        return BadRequest("Body is empty");
                    }

                    if (OnOSDTaskReceived == null)
                    {
                        IsBusy = false;
                        return Ok(new { result = "no_subscriber" });
                    }

                    // Handlers run before the reply is sent. An exception from a handler becomes a
                    // 400 response with its message.
                    OnOSDTaskReceived(body);
                    return Ok(new { result = "success" });
                }
                catch (Exception error)
                {
                    IsBusy = false;
                    return BadRequest(error.Message);
                }
                finally
                {
                    IsBusy = false;
                }
            }

        }
    }
}
