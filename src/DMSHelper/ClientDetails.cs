/*
 * Carries a client id, read from the JSON field "id" by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace DMSHelper
{
    public struct ClientDetails
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
