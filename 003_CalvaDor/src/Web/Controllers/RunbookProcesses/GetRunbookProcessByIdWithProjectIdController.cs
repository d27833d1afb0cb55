/*
 * Offers two project-scoped GET routes for one runbook process, split by where it is read from.
 * Without a gitRef segment the InDatabase request is used, and with one the InGit request is used.
 * Each action forwards its bound request to the mediator and returns just the RunbookProcess from
 * the reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class GetRunbookProcessByIdWithProjectIdController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("projects/{projectId}/runbookProcesses/{id}")]
        public async Task<RunbookProcessResource> GetRunbookProcessByIdWithProjectIdInDatabase(GetRunbookProcessByIdWithProjectIdInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdWithProjectIdInDatabaseRequest, GetRunbookProcessByIdWithProjectIdInDatabaseResponse>(request, cancellationToken);
            return response.RunbookProcess;
        }

        /// <summary>
        /// The extra {gitRef} segment sits between the project and runbookProcesses. A path such as
        /// projects/P/R/runbookProcesses/X therefore reaches this action rather than the database
        /// one.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbookProcesses/{id}")]
        public async Task<RunbookProcessResource> GetRunbookProcessByIdWithProjectIdInGit(GetRunbookProcessByIdWithProjectIdInGitRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdWithProjectIdInGitRequest, GetRunbookProcessByIdWithProjectIdInGitResponse>(request, cancellationToken);
            return response.RunbookProcess;
        }
    }
}
