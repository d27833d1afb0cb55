/*
 * Fetches a runbook process by project and id through two GET routes. One has no git ref, and its
 * method and request type are named InDatabase; the other adds a gitRef segment and is named
 * InGit. Each sends its own request type to the mediator and returns the RunbookProcess member.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookProcesses.Bff;

public class GetRunbookProcessByIdWithProjectIdV2BffController : SpaceScopedBffController
{
    readonly IMediator mediator;
    
    public GetRunbookProcessByIdWithProjectIdV2BffController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("projects/{projectId}/runbookProcesses/{id}/v2")]
    public async Task<RunbookProcessResource> GetRunbookProcessByIdWithProjectIdV2BffInDatabase(GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest request, CancellationToken cancellationToken)
        => (await mediator.Request(request, cancellationToken)).RunbookProcess;
    
    /// <summary>
    /// Differs from the route above only by the gitRef segment between the project id and
    /// runbookProcesses.
    /// </summary>
    [HttpGet("projects/{projectId}/{gitRef}/runbookProcesses/{id}/v2")]
    public async Task<RunbookProcessResource> GetRunbookProcessByIdWithProjectIdV2BffInGit(GetRunbookProcessByIdWithProjectIdV2BffInGitRequest request, CancellationToken cancellationToken)
        => (await mediator.Request(request, cancellationToken)).RunbookProcess;
}
