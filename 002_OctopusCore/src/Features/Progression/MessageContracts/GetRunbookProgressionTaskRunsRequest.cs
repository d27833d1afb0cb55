/*
 * Requests a paged list of runbook task runs in a space, narrowed by optional filters on projects,
 * runbooks, environments, tenants, tags and task ids. Pagination is optional, and every filter
 * defaults to an empty collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetRunbookProgressionTaskRunsRequest : IRequest<GetRunbookProgressionTaskRunsRequest, GetRunbookProgressionTaskRunsResponse>, IOptionalPaginationRequest, IHaveSpaceResource
    {
        /// <summary>
        /// Each filter starts as an empty array rather than null, so a handler can enumerate any
        /// filter without a null check when the caller omits it.
        /// </summary>
        [Optional]
        public IReadOnlyCollection<ProjectId> ProjectIds { get; set; } = System.Array.Empty<ProjectId>();
        [Optional]
        public IReadOnlyCollection<RunbookId> RunbookIds { get; set; } = System.Array.Empty<RunbookId>();
        [Optional]
        public IReadOnlyCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = System.Array.Empty<DeploymentEnvironmentId>();
        [Optional]
        public IReadOnlyCollection<TenantId> TenantIds { get; set; } = System.Array.Empty<TenantId>();
        [Optional]
        public IReadOnlyCollection<string> TenantTags { get; set; } = System.Array.Empty<string>();
        [Optional]
        public IReadOnlyCollection<string> RunbookTags { get; set; } = System.Array.Empty<string>();
        [Optional]
        public IReadOnlyCollection<ServerTaskId> TaskIds { get; set; } = System.Array.Empty<ServerTaskId>();
        /// <summary>
        /// Only the space is required to build a request; filters and paging keep their empty or
        /// null defaults unless set.
        /// </summary>
        public GetRunbookProgressionTaskRunsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        protected GetRunbookProgressionTaskRunsRequest()
        {
        }
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Skip and Take are nullable, so null means the caller gave no paging value; when values
        /// are supplied, the pagination attributes validate them.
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
