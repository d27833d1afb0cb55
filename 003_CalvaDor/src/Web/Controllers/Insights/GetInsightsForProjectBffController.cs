/*
 * Returns the insights view for one project by passing the bound request to the mediator and
 * returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Bff.Project.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Insights
{
    /// <summary>
    /// IgnoreApi keeps this endpoint out of the API explorer, so it does not appear in generated
    /// API documentation.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetInsightsForProjectBffController(IMediator mediator) : SpaceScopedBffController
    {
        [HttpGet("insights/projects/{projectId}")]
        public async Task<GetInsightsForProjectBffResponse> GetInsightsForProjectBff(GetInsightsForProjectBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
