/*
 * One POST batch: its uuid and the task JSON texts, filled by WebServer from the request body.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AtolWebService.Models
{
    internal class JsonTaskRequest
    {
        [JsonProperty("uuid")]
        public string UUID { get; set; }
        [JsonProperty("request")]
        public List<string> Requests { get; set; }
    }
}
