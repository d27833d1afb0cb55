/*
 * Group resource body whose parameterless constructor sets the schemas list to the group schema
 * URN; it holds the display name, an optional members list and the static ResourceType name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimGroup : ScimResource
    {
        public ScimGroup() : base(new List<string> { GroupResourceSchema })
        {
        }

        [Required]
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// A null list is left out of the JSON entirely instead of being written as null.
        /// </summary>
        [Optional]
        [JsonProperty(PropertyName = "members", NullValueHandling = NullValueHandling.Ignore)]
        public List<ScimUserWithIdOnly> Members { get; set; }

        [JsonIgnore]
        public static readonly string GroupResourceSchema = "urn:ietf:params:scim:schemas:core:2.0:Group";

        [JsonIgnore]
        public static readonly string ResourceType = "Group";
    }
}
