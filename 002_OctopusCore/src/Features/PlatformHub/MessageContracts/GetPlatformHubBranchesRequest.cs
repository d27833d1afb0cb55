/*
 * Request contract for listing Platform Hub git branches. The list can be filtered by a name
 * fragment and paged with Skip and Take, and the reply is a paginated collection of branch
 * resources.
 */
using System.ComponentModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub.MessageContracts
{
    [MessageContract]
    public class GetPlatformHubBranchesRequest : IRequest<GetPlatformHubBranchesRequest, PaginatedCollection<GitBranchResource>>, IOptionalPaginationRequest, ISystemScoped
    {
        [Optional]
        [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
        public string? SearchByName { get; set; }

        /// <summary>
        /// Skip and Take are nullable and marked optional, so either can be left out; the
        /// pagination attributes supply their validation and descriptions.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
