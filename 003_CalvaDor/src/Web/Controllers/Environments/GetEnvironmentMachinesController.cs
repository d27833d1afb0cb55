/*
 * Lists the machines of one environment on HTTP GET. The bound request is sent to the mediator,
 * and the Machines collection of its response is returned as a ResourceCollection.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentMachinesController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentMachinesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The attribute names eight filter properties of the request through nameof. Renaming one of
    /// them in the request type therefore updates this list or breaks the build, instead of leaving
    /// a stale string behind.
    /// </summary>
    [HttpGet("environments/{id}/machines")]
    public async Task<ResourceCollection<MachineResource>> GetEnvironmentMachines([StringDelimitedByCommaSupportEnabled(nameof(GetEnvironmentMachinesRequest.Roles), nameof(GetEnvironmentMachinesRequest.HealthStatuses), nameof(GetEnvironmentMachinesRequest.CommStyles), nameof(GetEnvironmentMachinesRequest.TenantIds), nameof(GetEnvironmentMachinesRequest.TenantTags), nameof(GetEnvironmentMachinesRequest.TargetTags), nameof(GetEnvironmentMachinesRequest.DeploymentTargetTypes), nameof(GetEnvironmentMachinesRequest.ShellNames))] GetEnvironmentMachinesRequest request, CancellationToken cancellationToken)
    {
        var result = await mediator.Request<GetEnvironmentMachinesRequest, GetEnvironmentMachinesResponse>(request, cancellationToken);
        return result.Machines;
    }
}
