/*
 * Handles both versions of the release-created event. A first-version event is converted into the
 * second version, with the creator turned into a user id, and passed to the second handler. The
 * second handler resolves the lifecycle evaluator within the release's space and evaluates
 * automatic deployments for the new release.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.Orchestration.Events.Rules.WhenAReleaseIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class
        TriggerAnyRequiredDeployments : IEventuallyHandleEvent<ReleaseCreatedEvent>, IEventuallyHandleEvent<ReleaseCreatedEventV2>
    {
        private readonly ILogger logger;
        private readonly ISpaceContextSwitcher spaceContextSwitcher;

        public TriggerAnyRequiredDeployments(ILogger logger,
            ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.logger = logger;
            this.spaceContextSwitcher = spaceContextSwitcher;
        }

        public async Task Handle(ReleaseCreatedEvent e, CancellationToken cancellationToken)
        {
            // Every field is copied across; only CreatedBy is converted, so both event versions
            // follow the same path from here.
            await Handle(new ReleaseCreatedEventV2(e.SpaceId, e.ProjectId, e.ReleaseId, e.Version, e.CreatedBy.ToUserId()), cancellationToken);
        }

        public async Task Handle(ReleaseCreatedEventV2 e, CancellationToken cancellationToken)
        {
            // The release's own space id is both the context to switch into and an argument to the
            // evaluator, along with the release id, the creator and the logger.
            await spaceContextSwitcher.PerformInSpaceContext<ILifecycleEvaluator>(e.SpaceId,
                async (lifecycleEvaluator, c)
                    => await lifecycleEvaluator.EvaluateAutoDeploymentsOnReleaseCreated(e.SpaceId,
                        e.ReleaseId,
                        e.CreatedBy,
                        logger,
                        c),
                cancellationToken);
        }
    }
}
