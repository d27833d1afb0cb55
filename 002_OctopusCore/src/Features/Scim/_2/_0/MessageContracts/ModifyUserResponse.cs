/*
 * Reply to a user patch, returning the user's id and user name through the base constructor plus a
 * required meta block serialized as meta.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ModifyUserResponse : ScimUserWithId
    {
        public ModifyUserResponse(string id, string username, ScimMeta meta) : base(id, username)
        {
            Meta = meta;
        }

        [JsonProperty(PropertyName = "meta")]
        [Required]
        public ScimMeta Meta { get; set; }
    }
}
