/*
 * Lists runbook processes under one project at GET projects/{projectId}/runbookProcesses. The
 * action has no separate projectId parameter and does not touch the request. It forwards the
 * request to the mediator and returns the RunbookProcesses collection from the reply.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.RunbookProcesses
{
    public class GetRunbookProcessesWithProjectIdController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        [HttpGet("projects/{projectId}/runbookProcesses")]
        public async Task<ResourceCollection<RunbookProcessResource>> GetRunbookProcessesWithProjectId(GetRunbookProcessesWithProjectIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookProcessesWithProjectIdRequest, GetRunbookProcessesWithProjectIdResponse>(request, cancellationToken);
            return response.RunbookProcesses;
        }
    }
}
