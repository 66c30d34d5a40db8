/*
 * Holds one task's outcome for MakeJsonTaskResult: an optional error, a status and the driver's
 * reply as raw JSON text. The EnumMember names apply when a StringEnumConverter serialises the
 * status. MakeJsonTaskResult instead lower-cases the member name, which matches them for Ready,
 * Error and Interrupted.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace AtolWebService.Models
{
    internal class JsonTaskResult
    {
        [JsonProperty("error")]
        public ErrorInfo Error { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [JsonProperty("status")]
        public eJsonTaskStatus Status { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }

    internal enum eJsonTaskStatus
    {
        [EnumMember(Value = "wait")]
        Wait,
        [EnumMember(Value = "inProgress")]
        InProgress,
        [EnumMember(Value = "ready")]
        Ready,
        [EnumMember(Value = "error")]
        Error,
        [EnumMember(Value = "interrupted")]
        Interrupted,
        [EnumMember(Value = "blocked")]
        Blocked
    }
}
