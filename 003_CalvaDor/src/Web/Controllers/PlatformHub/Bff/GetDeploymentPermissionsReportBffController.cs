/*
 * Serves the deployment permissions compliance report as JSON for the backend-for-frontend layer,
 * at system scope. The request is passed to the mediator and the response is returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

/// <summary>
/// The controller is tied to ComplianceReportsFeatureToggle. The CSV variant of this report carries
/// the same toggle.
/// </summary>
[FeatureToggle(typeof(ComplianceReportsFeatureToggle))]
public class GetDeploymentPermissionsReportBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetDeploymentPermissionsReportBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/compliance-reports/deployment-permissions")]
    public async Task<GetDeploymentPermissionsReportBffResponse> GetDeploymentPermissionsReportBff(
        GetDeploymentPermissionsReportBffRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request(request, cancellationToken);
    }
}
