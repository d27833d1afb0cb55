/*
 * Evaluates a variable expression for one project on a space-scoped BFF route. The posted request
 * is sent through the mediator as a query, and its response is returned whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables.Bff
{
    public class EvaluateVariableExpressionBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;
        public EvaluateVariableExpressionBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// POST is used even though the action only reads, so the expression travels in the request
        /// body rather than the URL.
        /// </summary>
        [HttpPost]
        [Route("projects/{projectId}/variables/evaluate")]
        public async Task<EvaluateVariableExpressionBffResponse> EvaluateVariableExpressionBff(EvaluateVariableExpressionBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<EvaluateVariableExpressionBffRequest, EvaluateVariableExpressionBffResponse>(request, cancellationToken);
        }
    }
}
