/*
 * Lists runbook runs through two GET actions that share one request type and the same mediator
 * query. Both put the same binder attribute on the same five collection properties, so the two
 * lists must be kept alike. The project-scoped action differs only in first merging its route
 * projectId into the request's Projects filter before issuing the same query as the unscoped one.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    public class GetRunbookRunsController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Get all runbook runs
        /// Returns a collection of all runbook runs
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        [HttpGet("runbookRuns")]
        public async Task<ResourceCollection<RunbookRunResource>> GetRunbookRuns(
            [StringDelimitedByCommaSupportEnabled(nameof(GetRunbookRunsRequest.Ids),
                nameof(GetRunbookRunsRequest.Environments),
                nameof(GetRunbookRunsRequest.Runbooks),
                nameof(GetRunbookRunsRequest.Tenants),
                nameof(GetRunbookRunsRequest.Projects))]
            GetRunbookRunsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookRunsRequest, GetRunbookRunsResponse>(request, cancellationToken);
            return response.RunbookRuns;
        }

        /// <summary>
        /// Get runbook runs for project
        /// Returns a collection of all runbook runs for a specific project
        /// </summary>
        /// <param name="request"></param>
        /// <param name="projectId"></param>
        /// <param name="cancellationToken"></param>
        [HttpGet("projects/{projectId}/runbookRuns")]
        public async Task<ResourceCollection<RunbookRunResource>> GetRunbookRuns(
            [StringDelimitedByCommaSupportEnabled(nameof(GetRunbookRunsRequest.Ids),
                nameof(GetRunbookRunsRequest.Environments),
                nameof(GetRunbookRunsRequest.Runbooks),
                nameof(GetRunbookRunsRequest.Tenants),
                nameof(GetRunbookRunsRequest.Projects))]
            GetRunbookRunsRequest request,
            string projectId,
            CancellationToken cancellationToken)
        {
            // Builds the effective Projects filter. The route project comes first, Union appends
            // request entries not equal to one already present, WhereNotNull drops nulls, and
            // Distinct leaves each id once. For example, route Projects-1 with
            // Projects=[Projects-2, Projects-1] gives [Projects-1, Projects-2], and with no
            // Projects it gives [Projects-1]. The route project is added to any projects the
            // caller passed rather than replacing them, so those other projects still count in the
            // filter.
            request.Projects = new MessageContracts.Features.Projects.ProjectId?[] {projectId.ToProjectId()}
                .Union(request.Projects ?? Array.Empty<MessageContracts.Features.Projects.ProjectId>())
                .WhereNotNull()
                .Distinct()
                .ToArray();

            var response = await mediator.Request<GetRunbookRunsRequest, GetRunbookRunsResponse>(request, cancellationToken);
            return response.RunbookRuns;
        }
    }
}
