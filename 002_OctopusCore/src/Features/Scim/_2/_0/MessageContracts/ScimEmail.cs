/*
 * Immutable email entry for a user: value, type and the primary flag are set once in the
 * constructor and exposed as getter-only properties, serialized as value, type and primary.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimEmail
    {
        public ScimEmail(string value, string type, bool primary)
        {
            Value = value;
            Type = type;
            Primary = primary;
        }

        [Required]
        [JsonProperty(PropertyName = "value")]
        public string Value { get; }

        [Required]
        [JsonProperty(PropertyName = "type")]
        public string Type { get; }

        [Required]
        [JsonProperty(PropertyName = "primary")]
        public bool Primary { get; }
    }
}
