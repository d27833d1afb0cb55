/*
 * Reply carrying one user: id and user name are passed to the base constructor, plus a required
 * meta block serialized under the key meta.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetUserResponse : ScimUserWithId
    {
        public GetUserResponse(string id, string username, ScimMeta meta) : base(id, username)
        {
            Meta = meta;
        }

        [JsonProperty(PropertyName = "meta")]
        [Required]
        public ScimMeta Meta { get; set; }
    }
}
