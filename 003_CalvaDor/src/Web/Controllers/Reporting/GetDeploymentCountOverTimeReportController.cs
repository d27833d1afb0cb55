/*
 * Returns deployment counts over time for reporting. The request is bound with a custom binder
 * attribute and sent through the mediator's Request, and the response's collection of count
 * resources is returned as a read-only collection.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Reporting.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Reporting
{
    public class GetDeploymentCountOverTimeReportController: SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentCountOverTimeReportController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("reporting/deployments-counted-by-week")]
        public async Task<IReadOnlyCollection<ReportDeploymentCountOverTimeResource>> GetDeploymentCountOverTimeReport(
            [StringDelimitedByCommaSupportEnabled(new[] { "ProjectIds" })]
            GetDeploymentCountOverTimeReportRequest request,
            CancellationToken cancellationToken)
        {
            var response =
                await mediator.Request<GetDeploymentCountOverTimeReportRequest, GetDeploymentCountOverTimeReportResponse>(request, cancellationToken);
            return response.ReportDeploymentCountOverTimeResources;
        }
    }
}
