/*
 * Checks whether a git reference satisfies a channel's git resource rules by passing the bound
 * request to the mediator. It derives from SpaceScopedApiController rather than the
 * WithDefaultSpace base used elsewhere.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.Web.Controllers.Channels
{
    public class GitReferenceSatisfiesChannelGitResourceRulesController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GitReferenceSatisfiesChannelGitResourceRulesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// projectId and channelId come from the route, and the mediator's V1 response goes back
        /// unchanged as the body.
        /// </summary>
        [HttpGet("projects/{projectId}/channels/{channelId}/git-resource-rule-validation/v1")]
        public async Task<GitReferenceSatisfiesChannelGitResourceRulesResponseV1> GitReferenceSatisfiesChannelGitResourceRules(GitReferenceSatisfiesChannelGitResourceRulesRequestV1 request,
                                                                                                                                CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
