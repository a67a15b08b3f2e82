/*
 * Carries one account from the search response; System.Text.Json maps each property to the
 * lower-case JSON name in its attribute.
 */
using System.Text.Json.Serialization;

namespace Cytenia.SDK.DTOs
{
    public class Account
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("provider")]
        public string Provider { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }
}
