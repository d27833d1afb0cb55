/*
 * Serves a deployments report as XML: the mediator's Request yields a blob id, and the action
 * returns a BlobResult for that blob rather than the XML text itself.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Reporting.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Reporting
{
    public class GetDeploymentsXmlReportController: SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetDeploymentsXmlReportController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("reporting/deployments/xml")]
        [OpenApiResponse(typeof(string), 200, "Success", new[] {"text/xml; charset=utf-8"})]
        public async Task<BlobResult> GetDeploymentsXmlReport(GetDeploymentsXmlReportRequest request, CancellationToken cancellationToken)
        {
            var response =
                await mediator.Request<GetDeploymentsXmlReportRequest, GetDeploymentsXmlReportResponse>(request, cancellationToken);
            return new BlobResult(response.ResultBlobId, "text/xml; charset=utf-8");
        }
    }
}
