/*
 * Serves two versions of the deployment target search. GET machines returns only the
 * ResourceCollection held in GetDeploymentTargetsResponse, while GET machines/v2 returns the whole
 * GetDeploymentTargetsResponseV2. Both actions share the name GetDeploymentTargets and are told
 * apart by their request types and route templates. Each routes its request through the mediator's
 * Request call.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class GetDeploymentTargetsController(IMediator mediator)
    : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("machines")]
    public async Task<ResourceCollection<MachineResource>> GetDeploymentTargets(
        [StringDelimitedByCommaSupportEnabled(nameof(GetDeploymentTargetsRequest.Ids), nameof(GetDeploymentTargetsRequest.Roles), nameof(GetDeploymentTargetsRequest.CommStyles), nameof(GetDeploymentTargetsRequest.EnvironmentIds), nameof(GetDeploymentTargetsRequest.HealthStatuses), nameof(GetDeploymentTargetsRequest.ShellNames), nameof(GetDeploymentTargetsRequest.TenantIds), nameof(GetDeploymentTargetsRequest.TenantTags), nameof(GetDeploymentTargetsRequest.TargetTags), nameof(GetDeploymentTargetsRequest.DeploymentTargetTypes), nameof(GetDeploymentTargetsRequest.OperatingSystemNames))] GetDeploymentTargetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetsRequest, GetDeploymentTargetsResponse>(request, cancellationToken);
        return response.DeploymentTargets;
    }

    [HttpGet("machines/v2")]
    public async Task<GetDeploymentTargetsResponseV2> GetDeploymentTargets(
        [StringDelimitedByCommaSupportEnabled(nameof(GetDeploymentTargetsRequestV2.Ids), nameof(GetDeploymentTargetsRequestV2.Roles), nameof(GetDeploymentTargetsRequestV2.CommStyles), nameof(GetDeploymentTargetsRequestV2.EnvironmentIds), nameof(GetDeploymentTargetsRequestV2.HealthStatuses), nameof(GetDeploymentTargetsRequestV2.ShellNames), nameof(GetDeploymentTargetsRequestV2.TenantIds), nameof(GetDeploymentTargetsRequestV2.TenantTags), nameof(GetDeploymentTargetsRequestV2.TargetTags), nameof(GetDeploymentTargetsRequestV2.DeploymentTargetTypes), nameof(GetDeploymentTargetsRequestV2.OperatingSystemNames))] GetDeploymentTargetsRequestV2 request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetsRequestV2, GetDeploymentTargetsResponseV2>(request, cancellationToken);
        return response;
    }
}
