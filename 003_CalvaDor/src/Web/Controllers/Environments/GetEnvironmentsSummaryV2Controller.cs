/*
 * Builds the v2 environments summary. The bound request goes to the mediator and the whole
 * response object is returned, unlike the unversioned summary, which returns only its Resource.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Environments;

public class GetEnvironmentsSummaryV2Controller : SpaceScopedApiController
{
    private readonly IMediator mediator;

    public GetEnvironmentsSummaryV2Controller(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Names the same ten properties as the unversioned summary plus Type, eleven in all, via
    /// nameof, so a renamed request property breaks the build instead of silently dropping out of
    /// the list.
    /// </summary>
    [HttpGet("environments/summary/v2")]
    public async Task<GetEnvironmentsSummaryResponseV2> GetEnvironmentsSummary([StringDelimitedByCommaSupportEnabled(nameof(GetEnvironmentsSummaryRequestV2.Roles), nameof(GetEnvironmentsSummaryRequestV2.ShellNames), nameof(GetEnvironmentsSummaryRequestV2.HealthStatuses), nameof(GetEnvironmentsSummaryRequestV2.CommStyles), nameof(GetEnvironmentsSummaryRequestV2.DeploymentTargetTypes), nameof(GetEnvironmentsSummaryRequestV2.TenantIds), nameof(GetEnvironmentsSummaryRequestV2.TenantTags), nameof(GetEnvironmentsSummaryRequestV2.EnvironmentTags), nameof(GetEnvironmentsSummaryRequestV2.TargetTags), nameof(GetEnvironmentsSummaryRequestV2.Ids), nameof(GetEnvironmentsSummaryRequestV2.Type))] GetEnvironmentsSummaryRequestV2 request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetEnvironmentsSummaryRequestV2, GetEnvironmentsSummaryResponseV2>(request, cancellationToken);
        // No unwrapping or mapping happens here, so the handler's response object is the response
        // body.
        return response;
    }
}
