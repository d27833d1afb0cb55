/*
 * Request and response for querying runbook runs within a space. Optional filters narrow the
 * results by task state, projects, environments, tenants, runbooks, a partial name, and specific
 * run Ids. Skip and Take give optional pagination through IOptionalPaginationRequest, and the
 * response returns a ResourceCollection of RunbookRunResource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunsRequest : IRequest<GetRunbookRunsRequest, GetRunbookRunsResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// When null, no filter on task state is applied.
        /// </summary>
        [Optional]
        public TaskState? TaskState { get; set; }

        /// <summary>
        /// The id-list filters default to empty arrays, so an omitted filter is empty rather than
        /// null.
        /// </summary>
        [Optional]
        public ProjectId[] Projects { get; set; } = Array.Empty<ProjectId>();

        [Optional]
        public DeploymentEnvironmentId[] Environments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional]
        public TenantId[] Tenants { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public RunbookId[] Runbooks { get; set; } = Array.Empty<RunbookId>();

        /// <summary>
        /// No initializer, so it stays null when it is not supplied.
        /// </summary>
        [Optional]
        public string PartialName { get; set; }

        [Optional]
        public RunbookRunId[] Ids { get; set; } = Array.Empty<RunbookRunId>();

        /// <summary>
        /// Null means no skip value was given. The attached validator checks any value that is
        /// supplied.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Null leaves the page size to the handler. A supplied value is checked by the Take
        /// validator.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetRunbookRunsResponse
    {
        public GetRunbookRunsResponse(ResourceCollection<RunbookRunResource> runbookRuns)
        {
            RunbookRuns = runbookRuns;
        }

        [Required]
        public ResourceCollection<RunbookRunResource> RunbookRuns { get; set; }
    }
}
