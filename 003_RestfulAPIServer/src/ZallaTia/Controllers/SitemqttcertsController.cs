using ZallaTia.Models;
using Microsoft.AspNetCore.Mvc;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]

    public class SitemqttcertsController : ControllerBase
    {
        /// <summary>
        /// Handlers receive the entityID (the dock's id) whose MQTT client certificate was handed
        /// out.
        /// </summary>
        public delegate void RestMQTTCertsEventHandler(string entityID);
        public static event RestMQTTCertsEventHandler? RestMQTTCertsEventHandler1;
        public static event RestMQTTCertsEventHandler? SaveToDatabase;

        [HttpGet]
        public async Task<IActionResult> GetSitemqttcerts()
        {
            if (Request.QueryString.Value == null)
            {
                return NotFound("Request value is null.");
            }
            else if (Request.QueryString.Value.StartsWith("?entityID="))
            {
                // Shares DocksController's semaphore, so a certificate lookup never runs alongside
                // a dock request holding it.
                await DocksController.semaphore.WaitAsync();

                try
                {
                    string entityID = Request.Query["entityID"].FirstOrDefault();
                    var cert = Services.SitemqttcertsService.Sitemqttcertses.content?.FirstOrDefault(c => c.entityID == entityID);

                    if (cert != null)
                    {
                        // Both events run before the reply is sent, and an exception from either
                        // becomes NotFound.
                        RestMQTTCertsEventHandler1?.Invoke(entityID);
                        SaveToDatabase?.Invoke(entityID);

                        return Ok(new Sitemqttcerts() { code = 0, content = new List<MQTT_Certs>() { cert } });
                    }

                    return NotFound("No matching sitemqttcerts found");
                }
                catch (Exception)
                {
                    return NotFound("No matching sitemqttcerts found.");
                }
                finally
                {
                    // Released here for every return inside the try, exceptions included.
                    DocksController.semaphore.Release();
                }
            }
            else if (Request.QueryString.Value == "")
            {
                // An empty query returns the whole store.
                return Ok(Services.SitemqttcertsService.Sitemqttcertses);
            }

            return NotFound("No matching sitemqttcerts found");
        }
    }
}
