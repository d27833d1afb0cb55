/*
 * Accepts PUT updates to a runbook process by project and id, with one variant named for the
 * database and one for a git ref. Each command goes to the mediator, and the Resource member of
 * its response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.RunbookProcesses.Bff;

public class ModifyRunbookProcessV2BffController : SpaceScopedBffController
{
    readonly IMediator mediator;
    
    public ModifyRunbookProcessV2BffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("projects/{projectId}/runbookProcesses/{id}/v2")]
    public async Task<RunbookProcessResource> ModifyRunbookProcessV2BffInDatabase(ModifyRunbookProcessV2BffInDatabaseCommand command, CancellationToken cancellationToken)
        => (await mediator.Do(command, cancellationToken)).Resource;
    
    /// <summary>
    /// Mirrors the GET routes in GetRunbookProcessByIdWithProjectIdV2BffController, adding a gitRef
    /// segment to select the git variant command.
    /// </summary>
    [HttpPut("projects/{projectId}/{gitRef}/runbookProcesses/{id}/v2")]
    public async Task<RunbookProcessResource> ModifyRunbookProcessV2BffInGit(ModifyRunbookProcessV2BffInGitCommand command, CancellationToken cancellationToken)
        => (await mediator.Do(command, cancellationToken)).Resource;
}
