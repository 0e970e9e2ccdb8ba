using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("dockscombo")]
    public class DocksComboController : ControllerBase
    {
        /// <summary>
        /// This is a single-request gate. A call that arrives while another is running gets 503
        /// instead of waiting.
        /// </summary>
        public static bool IsBusy { get; set; } = false;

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
                    // The handler fields are private static, so they are read by name through
                    // reflection. If a field is renamed, GetField returns null and the response is
                    // an empty list.
                    var connFieldInfo = typeof(ConnectedDocksController)
                    .GetField("OnGetConnectedDocks", BindingFlags.Static | BindingFlags.NonPublic);

                    var portStatusFieldInfo = typeof(PortControlController)
                    .GetField("OnGetDockStatusControl", BindingFlags.Static | BindingFlags.NonPublic);

                    IList connected = null;
                    IList dockStatus = null;

                    if (connFieldInfo != null)
                    {
                        var handler = connFieldInfo.GetValue(null) as ConnectedDocksController.GetConnectedDocksHandler;
                        if (handler != null)
                        {
                            connected = handler.Invoke();
                        }
                    }

                    if (portStatusFieldInfo != null)
                    {
                        var handler = portStatusFieldInfo.GetValue(null) as PortControlController.GetDockStatusControlHandler;
                        if (handler != null)
                        {
                            dockStatus = handler.Invoke();
                        }
                    }

                    var result = new List<object>();

                    // Both sources are required. If either is missing, the reply is code 0 with an
                    // empty content list.
                    if (connected != null && dockStatus != null)
                    {
                        // Entries are paired by index, so both handlers must return docks in the
                        // same order. Extras in the longer list are dropped; for example, 5
                        // connected and 3 status entries give 3 results.
                        int count = Math.Min(connected.Count, dockStatus.Count);

                        for (int i = 0; i < count; i++)
                        {
                            var dockObj = connected[i];
                            var statusObj = dockStatus[i];

                            // dockObj/statusObj may be DTOs, Docks models, or plain anonymous objects.
                            // We'll try to convert by reflection into dictionaries for FW.
                            var dockDict = ToObjSafe(dockObj) as Dictionary<string, object>;
                            if (dockDict == null)
                            {
                                // if failed to convert, skip
                                continue;
                            }

                            // { dock fields..., "status": statusDict }
                            if (statusObj != null)
                            {
                                dockDict["status"] = ToObjSafe(statusObj);
                            }
                            else
                            {
                                dockDict["status"] = null;
                            }

                            result.Add(dockDict);
                        }
                    }

                    return Ok(new { code = 0, content = result });
                }
                catch (Exception error)
                {
                    return BadRequest(new { code = -1, message = error.Message });
                }
                finally
                {
                    // This runs on every exit path, so the gate is always reopened.
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Recursively turns an object into primitives, strings, lists and dictionaries. The JSON
        /// shape then follows the runtime properties rather than the declared type.
        /// </summary>
        private static object ToObjSafe(object obj)
        {
            if (obj == null)
                return null;

            var t = obj.GetType();

            // Leaf values are returned unchanged.
            if (t.IsPrimitive ||
                obj is string ||
                obj is decimal ||
                obj is DateTime ||
                obj is DateTimeOffset ||
                obj is Guid)
            {
                return obj;
            }

            // Enums are sent as their names rather than their numeric values.
            if (t.IsEnum)
            {
                return obj.ToString();
            }


            // Strings were handled above, so they are never split into characters here.
            // Dictionaries land in this branch and become lists of Key/Value objects.
            if (obj is System.Collections.IEnumerable enumerable)
            {
                var list = new List<object>();
                foreach (var item in enumerable)
                {
                    list.Add(ToObjSafe(item));
                }
                return list;
            }


            var dict = new Dictionary<string, object>();
            // Only public instance properties are included; fields are ignored.
            foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // A property whose getter throws, or an indexer, is left out of the result instead
                // of failing the whole conversion.
                try
                {
                    var value = prop.GetValue(obj);
                    dict[prop.Name] = ToObjSafe(value);
                }
                catch
                {

                }
            }
            return dict;
        }
    }
}
