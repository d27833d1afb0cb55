/*
 * Produces the deployment permissions compliance report as a CSV download. It first fetches the
 * rows through the mediator, then names the file from the current UTC time, and finally wraps both
 * in a CsvFileResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure;
using Octopus.Time;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

[FeatureToggle(typeof(ComplianceReportsFeatureToggle))]
public class GetDeploymentPermissionsReportCsvBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    /// <summary>
    /// Used only to stamp the download filename.
    /// </summary>
    readonly IClock clock;

    public GetDeploymentPermissionsReportCsvBffController(IMediator mediator, IClock clock)
    {
        this.mediator = mediator;
        this.clock = clock;
    }

    [HttpGet("platformhub/compliance-reports/deployment-permissions/csv")]
    public async Task<CsvFileResult> GetDeploymentPermissionsReportCsvBff(
        GetDeploymentPermissionsReportCsvBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);

        // The time is read after the mediator returns, so the stamp reflects when the report
        // finished rather than when the request arrived.
        var filenameNow = clock.GetUtcTime();
        // The name is the date parts joined by underscores, then a double underscore, then 24-hour
        // time parts, then a literal UTC suffix. This ordering lets the names sort
        // chronologically.
        var filename = $"deployment_permissions_{filenameNow:yyyy_MM_dd__HH_mm_ss_UTC}.csv";

        return new CsvFileResult(response.Results, filename);
    }
}
