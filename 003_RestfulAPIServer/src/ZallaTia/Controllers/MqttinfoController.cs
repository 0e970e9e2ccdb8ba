using ZallaTia.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;

namespace ZallaTia.Controllers
{
    [ApiController]
    [Route("[controller]")]

    public class MqttinfoController : ControllerBase
    {
        public MqttinfoController()
        {

        }

        [HttpGet]
        public IActionResult GetMqttinfos()
        {
            // Only the first query parameter decides which field is matched. For example,
            // ?uri=a&rootCA=b matches on uri only.
            if (Request.QueryString.Value == null)
            {
                return NotFound("Request value is null.");
            }
            else if (Request.QueryString.Value.StartsWith("?uri="))
            {
                // These lookups run without a semaphore and read the shared service list directly.
                string deviceKey = Request.Query["uri"].FirstOrDefault();
                // A fresh wrapper is built for each request, holding at most the one match.
                Mqttinfo mqttinfos = new Mqttinfo();
                var mqttinfo = RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content?.FirstOrDefault(d =>
                            d.uri == deviceKey);

                if (mqttinfo == null) return NotFound("No matching MQTTInfo found");

                mqttinfos.content?.Add(mqttinfo);
                return Ok(mqttinfos);
            }
            else if (Request.QueryString.Value.StartsWith("?rootCA="))
            {
                string deviceKey = Request.Query["rootCA"].FirstOrDefault();
                Mqttinfo mqttinfos = new Mqttinfo();
                var mqttinfo = RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content?.FirstOrDefault(d =>
                            d.rootCA == deviceKey);

                if (mqttinfo == null) return NotFound("No matching MQTTInfo found");

                mqttinfos.content?.Add(mqttinfo);
                return Ok(mqttinfos);
            }
            else if (Request.QueryString.Value.StartsWith("?topicRoot="))
            {
                string deviceKey = Request.Query["topicRoot"].FirstOrDefault();
                Mqttinfo mqttinfos = new Mqttinfo();
                var mqttinfo = RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1.content?.FirstOrDefault(d =>
                           d.topicRoot == deviceKey);

                if (mqttinfo == null) return NotFound("No matching MQTTInfo found");

                mqttinfos.content?.Add(mqttinfo);
                return Ok(mqttinfos);
            }
            else if (Request.QueryString.Value == "")
            {
                // An empty query string returns the entire MQTT info object.
                return Ok(RestfulAPI_Server.Web.Services.MqttinfoService.Mqttinfo1);
            }


            return NotFound("No matching MQTTInfo found");
        }
    }
}
