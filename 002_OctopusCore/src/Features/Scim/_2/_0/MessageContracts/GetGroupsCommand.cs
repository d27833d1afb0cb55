/*
 * Request to list groups for an identity provider, taking paging and filter fields from
 * ScimGetResources plus an optional excludedAttributes string.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts
{
    [MessageContract]
    public class GetGroupsCommand : ScimGetResources, IScimCommand, ICommand<GetGroupsCommand, GetGroupsResponse>
    {
        public GetGroupsCommand(IdentityProviderName identityProvider)
        {
            IdentityProvider = identityProvider;
        }

        [JsonProperty(PropertyName = "excludedAttributes")]
        [Optional]
        public string ExcludedAttributes { get; set; }

        [Required]
        public IdentityProviderName IdentityProvider { get; set; }

        /// <summary>
        /// Uses the same rule as the single-group request: members are included unless
        /// excludedAttributes holds the substring members, matched case-sensitively.
        /// </summary>
        public bool IncludeMembers()
        {
            return string.IsNullOrWhiteSpace(ExcludedAttributes) || !ExcludedAttributes.Contains("members");
        }
    }
}
