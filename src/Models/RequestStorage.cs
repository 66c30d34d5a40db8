/*
 * Declares RequestStorage, whose only member is an empty parameterless constructor.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace AtolWebService.Models
{
    internal class RequestStorage
    {
        public RequestStorage()
        {
        }
    }
}
