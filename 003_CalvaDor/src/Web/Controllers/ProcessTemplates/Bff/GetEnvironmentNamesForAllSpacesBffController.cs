/*
 * Returns, for the backend-for-frontend layer, environment information across every space by
 * asking the mediator and unwrapping its reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ProcessTemplates.Bff;

public class GetEnvironmentNamesForAllSpacesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetEnvironmentNamesForAllSpacesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("environments")]
    public async Task<EnvironmentSpaceInfo[]> GetEnvironmentNamesForAllSpacesBff(
        GetEnvironmentNamesForAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        // Only the Environments array is returned, so the JSON body is a bare array of
        // EnvironmentSpaceInfo.
        return (await mediator.Request(request, cancellationToken)).Environments;
    }
}
