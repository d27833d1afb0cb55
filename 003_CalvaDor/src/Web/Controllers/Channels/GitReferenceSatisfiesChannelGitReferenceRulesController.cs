/*
 * Checks whether a git reference satisfies a channel's git reference rules by sending the bound
 * request to the mediator and returning its V1 response as it is. It derives from
 * SpaceScopedApiController, not the WithDefaultSpace base that most of these controllers use.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.Web.Controllers.Channels
{
    public class GitReferenceSatisfiesChannelGitReferenceRulesController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GitReferenceSatisfiesChannelGitReferenceRulesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// projectId and channelId come from the route. The "/v1" suffix pins the request and
        /// response contract to V1.
        /// </summary>
        [HttpGet("projects/{projectId}/channels/{channelId}/git-reference-rule-validation/v1")]
        public async Task<GitReferenceSatisfiesChannelGitReferenceRulesResponseV1> GitReferenceSatisfiesChannelGitReferenceRules(GitReferenceSatisfiesChannelGitReferenceRulesRequestV1 request,
                                                                                                                                  CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
