/*
 * Immutable meta block for a resource: resource type, optional created and last-modified times,
 * and a location, all set once by the constructor and exposed through getter-only properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimMeta
    {
        public ScimMeta(string resourceType, DateTimeOffset? created, DateTimeOffset? lastModified, string location)
        {
            ResourceType = resourceType;
            Created = created;
            LastModified = lastModified;
            Location = location;
        }

        [Required]
        [JsonProperty(PropertyName = "resourceType")]
        public string ResourceType { get; }

        /// <summary>
        /// A null timestamp is omitted from the JSON instead of being written as null; only the two
        /// timestamp properties ask for this.
        /// </summary>
        [Optional]
        [JsonProperty(PropertyName = "created", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? Created { get; }

        [Optional]
        [JsonProperty(PropertyName = "lastModified", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? LastModified { get; }

        [Required]
        [JsonProperty(PropertyName = "location")]
        public string Location { get; }
    }
}
