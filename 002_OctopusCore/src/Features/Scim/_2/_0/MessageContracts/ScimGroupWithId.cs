/*
 * Group body that adds a required id; the base constructor runs first, so the group schema is set
 * before the display name and id.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    public class ScimGroupWithId : ScimGroup
    {
        public ScimGroupWithId(string id, string displayName)
        {
            DisplayName = displayName;
            Id = id;
        }

        [Required]
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }
}
