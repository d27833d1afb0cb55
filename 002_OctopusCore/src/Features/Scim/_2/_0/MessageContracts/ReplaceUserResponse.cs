/*
 * Reply to a user replacement with id, user name and a required meta block; unlike the other user
 * replies here, it also implements IResponse.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ReplaceUserResponse : ScimUserWithId, IResponse
    {
        public ReplaceUserResponse(string id, string username, ScimMeta meta) : base(id, username)
        {
            Meta = meta;
        }

        [JsonProperty(PropertyName = "meta")]
        [Required]
        public ScimMeta Meta { get; set; }
    }
}
