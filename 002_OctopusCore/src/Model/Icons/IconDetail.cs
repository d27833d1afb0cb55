/*
 * Carries one icon's description as read or written by Newtonsoft.Json: its id, label, path,
 * width, height and search terms. Each property is bound to a lower-camel-case JSON name such as
 * iconPath.
 */
using Newtonsoft.Json;

namespace Octopus.Core.Model.Icons
{
    public class IconDetail
    {
        [JsonProperty("id")]
        public string? Id { get; set; }
        [JsonProperty("label")]
        public string? Label { get; set; }
        [JsonProperty("iconPath")]
        public string? IconPath { get; set; }
        [JsonProperty("iconWidth")]
        public int IconWidth { get; set; }
        [JsonProperty("iconHeight")]
        public int IconHeight { get; set; }
        [JsonProperty("searchTerms")]
        public string?[]? SearchTerms { get; set; }
    }
}
