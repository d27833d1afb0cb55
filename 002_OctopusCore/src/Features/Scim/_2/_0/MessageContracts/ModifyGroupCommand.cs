/*
 * Request to patch one group, named by its group id string, for an identity provider. The patch
 * operations and the schemas list are handed to the ScimPatchOp base, so the caller's schemas
 * become the resource's schemas.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class ModifyGroupCommand : ScimPatchOp, IScimCommand, ICommand<ModifyGroupCommand, ModifyGroupResponse>
    {
        public ModifyGroupCommand(IdentityProviderName identityProvider, string groupId, List<PatchOperation> operations, List<string> schemas) : base(operations, schemas)
        {
            GroupId = groupId;
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "groupId")]
        [Required]
        public string GroupId { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }

        /// <summary>
        /// Shape of one member entry: a single required value string, set from the primary
        /// constructor parameter.
        /// </summary>
        public class GroupMember(string value)
        {
            [JsonProperty(PropertyName = "value")]
            [Required]
            public string Value { get; set; } = value;
        }
    }
}
