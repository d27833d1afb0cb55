/*
 * Reply to user creation: id and user name are set through the base constructor, plus a required
 * meta block serialized under the key meta.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class CreateUserResponse : ScimUserWithId
    {
        public CreateUserResponse(string id, string username, ScimMeta meta) : base(id, username)
        {
            Meta = meta;
        }

        [Required]
        [JsonProperty(PropertyName = "meta")]
        public ScimMeta Meta { get; set; }
    }
}
