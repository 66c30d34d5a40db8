/*
 * Response body for an accepted POST, serialised as {"uuid": ...}.
 */
using Newtonsoft.Json;

namespace AtolWebService.Models
{
    internal class AddJsonToQueueResult
    {
        [JsonProperty("uuid")]
        public string UUID { get; set; }
    }
}
