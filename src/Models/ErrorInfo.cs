/*
 * Error code and description, serialised as code and description. WebServer sends it as error
 * bodies, task results carry it, and ToString formats it as "(code) description".
 */
using Newtonsoft.Json;

namespace AtolWebService.Models
{
    public class ErrorInfo
    {
        [JsonProperty("code")]
        public int Code { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }

        public ErrorInfo(int code, string desc)
        {
            Code = code;
            Description = desc;
        }

        public ErrorInfo()
        {
        }

        public override string ToString()
        {
            return string.Format("({0}) {1}", Code, Description);
        }
    }
}
