/*
 * Reply to group creation: the group's id and display name go through the base constructor, plus a
 * required meta block serialized under the key meta.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class CreateGroupResponse : ScimGroupWithId
    {
        public CreateGroupResponse(string id, string displayName, ScimMeta meta) : base(id, displayName)
        {
            Meta = meta;
        }

        [Required]
        [JsonProperty(PropertyName = "meta")]
        public ScimMeta Meta { get; set; }
    }
}
