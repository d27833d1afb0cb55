/*
 * Tests channel version rules through the mediator on two routes, each reachable by GET and by
 * POST, and returns the mediator's response directly. The unversioned route uses the original
 * request type and marks its Actions property for the comma-delimited binder. The "/v1" route uses
 * the V1 request and response types without that binder.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Channels
{
    public class TestChannelVersionRulesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public TestChannelVersionRulesController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// Stacking HttpGet and HttpPost maps both verbs to one action, so the same request type
        /// has to bind from either kind of request. nameof ties the binder to
        /// TestChannelVersionRulesRequest.Actions.
        /// </summary>
        [HttpGet("channels/rule-test")]
        [HttpPost("channels/rule-test")]
        public async Task<TestChannelVersionRulesResponse> TestChannelVersionRules_Legacy([StringDelimitedByCommaSupportEnabled(nameof(TestChannelVersionRulesRequest.Actions))] TestChannelVersionRulesRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }

        /// <summary>
        /// The V1 request has no comma-delimited binder attribute, so its properties bind by the
        /// default rules for both verbs.
        /// </summary>
        [HttpGet("channels/rule-test/v1")]
        [HttpPost("channels/rule-test/v1")]
        public async Task<TestChannelVersionRulesResponseV1> TestChannelVersionRules(TestChannelVersionRulesRequestV1 request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
