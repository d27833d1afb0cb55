/*
 * Builds an environments summary on HTTP GET. The bound filter request is sent to the mediator,
 * and only the Resource of its response is returned.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentsSummaryController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentsSummaryController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Ten request properties, Roles through Ids, are named via nameof in the binder attribute. A
    /// property left out of this list is not named to that attribute, and a renamed one breaks the
    /// build rather than going stale.
    /// </summary>
    [HttpGet("environments/summary")]
    public async Task<EnvironmentsSummaryResource> GetEnvironmentsSummary([StringDelimitedByCommaSupportEnabled(nameof(GetEnvironmentsSummaryRequest.Roles), nameof(GetEnvironmentsSummaryRequest.ShellNames), nameof(GetEnvironmentsSummaryRequest.HealthStatuses), nameof(GetEnvironmentsSummaryRequest.CommStyles), nameof(GetEnvironmentsSummaryRequest.DeploymentTargetTypes), nameof(GetEnvironmentsSummaryRequest.TenantIds), nameof(GetEnvironmentsSummaryRequest.TenantTags), nameof(GetEnvironmentsSummaryRequest.EnvironmentTags), nameof(GetEnvironmentsSummaryRequest.TargetTags), nameof(GetEnvironmentsSummaryRequest.Ids))] GetEnvironmentsSummaryRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetEnvironmentsSummaryRequest, GetEnvironmentsSummaryResponse>(request, cancellationToken);

        // Only the Resource is returned, so any other members of the response never reach the
        // client.
        return response.Resource;
    }
}
