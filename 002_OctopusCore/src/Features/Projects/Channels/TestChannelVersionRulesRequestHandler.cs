/*
 * Turns a channel version-rule test request into the V1 request, sends it through the mediator,
 * and copies the V1 result back into the current response type.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Projects.Channels
{
    public class TestChannelVersionRulesRequestHandler : IHandleRequest<TestChannelVersionRulesRequest, TestChannelVersionRulesResponse>
    {
        private readonly IMediator mediator;

        public TestChannelVersionRulesRequestHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<TestChannelVersionRulesResponse> Handle(TestChannelVersionRulesRequest request, CancellationToken cancellationToken)
        {
            // Only the first action name is used as the step name, and it is null when Actions is
            // empty. The project ID is passed as the deployment process ID.
            var requestV1 = new TestChannelVersionRulesRequestV1(request.SpaceId, request.Version)
            {
                VersionRange = request.VersionRange,
                PreReleaseTagPattern = request.PreReleaseTag,
                FeedId = request.FeedId,
                StepName = request.Actions.FirstOrDefault(),
                DeploymentProcessId = request.ProjectId,
                FeedType = request.FeedType
            };
            var responseV1 = await mediator.Request<TestChannelVersionRulesRequestV1, TestChannelVersionRulesResponseV1>(requestV1, cancellationToken);

            // The errors are copied into an array.
            return new TestChannelVersionRulesResponse(
                responseV1.SatisfiesVersionRange,
                responseV1.SatisfiesPreReleaseTag,
                responseV1.Errors.ToArray());
        }
    }
}
