/*
 * Request to read one group by its id for an identity provider, with an optional
 * excludedAttributes string that decides whether the group's members come back.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetGroupCommand : IScimCommand, ICommand<GetGroupCommand, GetGroupResponse>
    {
        public GetGroupCommand(IdentityProviderName identityProvider, string groupId)
        {
            GroupId = groupId;
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "groupId")]
        [Required]
        public string GroupId { get; set; }

        [JsonProperty(PropertyName = "excludedAttributes")]
        [Optional]
        public string ExcludedAttributes { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }

        /// <summary>
        /// Returns true when excludedAttributes is null, empty or whitespace, or lacks the
        /// substring members. For example, "displayName,members" excludes members, and the match is
        /// case-sensitive.
        /// </summary>
        public bool IncludeMembers()
        {
            return string.IsNullOrWhiteSpace(ExcludedAttributes) || !ExcludedAttributes.Contains("members");
        }
    }
}
