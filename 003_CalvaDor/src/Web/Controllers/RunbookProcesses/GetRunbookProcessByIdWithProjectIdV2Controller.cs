/*
 * Experimental V2 counterparts of the project-scoped runbook process reads. The /v2 suffix selects
 * these actions, and the presence of a {gitRef} segment selects the Git request over the database
 * one. Each action hands its V2 request to the mediator and unwraps RunbookProcess as a
 * RunbookProcessV2Resource.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    [ExperimentalApi]
    public class GetRunbookProcessByIdWithProjectIdV2Controller(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("projects/{projectId}/runbookProcesses/{id}/v2")]
        public async Task<RunbookProcessV2Resource> GetRunbookProcessByIdWithProjectIdInDatabase(GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2, GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2>(request, cancellationToken);
            return response.RunbookProcess;
        }

        /// <summary>
        /// Matches projects/{projectId}/{gitRef}/runbookProcesses/{id}/v2. Without the gitRef
        /// segment, the same path lands on the database action above.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbookProcesses/{id}/v2")]
        public async Task<RunbookProcessV2Resource> GetRunbookProcessByIdWithProjectIdInGit(GetRunbookProcessByIdWithProjectIdInGitRequestV2 request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessByIdWithProjectIdInGitRequestV2, GetRunbookProcessByIdWithProjectIdInGitResponseV2>(request, cancellationToken);
            return response.RunbookProcess;
        }
    }
}
