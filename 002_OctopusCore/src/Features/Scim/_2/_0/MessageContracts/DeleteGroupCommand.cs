/*
 * Request to delete one group, named by its group id string (serialized as groupId), together with
 * the identity provider the request concerns; its reply type, DeleteGroupResponse, carries no
 * data.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class DeleteGroupCommand : IScimCommand, ICommand<DeleteGroupCommand, DeleteGroupResponse>
    {
        public DeleteGroupCommand(IdentityProviderName identityProvider, string groupId)
        {
            GroupId = groupId;
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "groupId")]
        [Required]
        public string GroupId { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }
    }
}
