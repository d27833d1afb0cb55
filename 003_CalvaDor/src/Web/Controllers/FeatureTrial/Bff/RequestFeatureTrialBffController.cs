/*
 * Accepts a feature trial request on POST featuretrial/request-trial, sending the bound
 * RequestFeatureTrialBffCommand through the mediator's Do and returning its
 * RequestFeatureTrialBffResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.FeatureTrial.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.FeatureTrial.Bff
{
    /// <summary>
    /// Derives from SystemScopedBffController, and unlike the project routes its template names no
    /// project.
    /// </summary>
    public class RequestFeatureTrialBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public RequestFeatureTrialBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("featuretrial/request-trial")]
        public async Task<RequestFeatureTrialBffResponse> RequestFeatureTrialBff(RequestFeatureTrialBffCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<RequestFeatureTrialBffCommand, RequestFeatureTrialBffResponse>(command,
                cancellationToken);
        }
    }
}
