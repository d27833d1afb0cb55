/*
 * Starts moving a project's variables into Git. The bound command is sent through the mediator,
 * and its response is returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class ConvertProjectVariablesToGitController : SpaceScopedApiController
    {
        readonly IMediator mediator;
        public ConvertProjectVariablesToGitController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This path is shared with ConvertProjectVariablesToGitSummaryController. The POST verb is
        /// what routes a request here rather than to that summary GET.
        /// </summary>
        [HttpPost]
        [Route("projects/{projectId}/git/migrate-variables")]
        public async Task<ConvertProjectVariablesToGitResponse> ConvertProjectVariablesToGit(ConvertProjectVariablesToGitCommand command, CancellationToken token)
        {
            return await mediator.Do<ConvertProjectVariablesToGitCommand, ConvertProjectVariablesToGitResponse>(command, token);
        }
    }
}
