/*
 * Serves GET on a project's migrate-variables route by sending a summary request through the
 * mediator. The response is returned whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class ConvertProjectVariablesToGitSummaryController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public ConvertProjectVariablesToGitSummaryController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The same path accepts POST in ConvertProjectVariablesToGitController, so only the HTTP
        /// verb separates reading the summary from running the conversion.
        /// </summary>
        [HttpGet]
        [Route("projects/{projectId}/git/migrate-variables")]
        public async Task<ConvertProjectVariablesToGitSummaryResponse> ConvertProjectVariablesToGitSummary(ConvertProjectVariablesToGitSummaryRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<ConvertProjectVariablesToGitSummaryRequest, ConvertProjectVariablesToGitSummaryResponse>(request, cancellationToken);
        }
    }
}
