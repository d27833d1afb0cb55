/*
 * Reply carrying one group: id and display name go through the base constructor, plus a required
 * meta block serialized as meta, with members in the inherited list.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetGroupResponse : ScimGroupWithId
    {
        public GetGroupResponse(string id, string displayName, ScimMeta meta) : base(id, displayName)
        {
            Meta = meta;
        }

        [Required]
        [JsonProperty(PropertyName = "meta")]
        public ScimMeta Meta { get; set; }

    }
}
