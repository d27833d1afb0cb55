/*
 * Request to patch one user, identified by a UserId value serialized as userId, for an identity
 * provider. Operations and schemas are handed to the ScimPatchOp base, so the schemas list sent by
 * the caller becomes the resource's schemas rather than a fixed one.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ModifyUserCommand : ScimPatchOp, IScimCommand, ICommand<ModifyUserCommand, ModifyUserResponse>
    {
        public ModifyUserCommand(
            IdentityProviderName identityProvider,
            UserId userId, 
            List<PatchOperation> operations, 
            List<string> schemas) : base(operations, schemas)
        {
            UserId = userId;
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "userId")]
        [Required]
        public UserId UserId { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }
    }
}
