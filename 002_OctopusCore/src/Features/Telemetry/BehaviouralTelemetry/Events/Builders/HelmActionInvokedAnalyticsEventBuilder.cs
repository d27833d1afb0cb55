/*
 * Turns a Helm action event from an execution into a single telemetry event. The constructor hands
 * every store and the clock to the shared base class, which supplies IsLastPhase, GetPropertyValue
 * and Clock. Build adds only the Helm client version read from the action's properties.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class HelmActionInvokedAnalyticsEventBuilder : ActionInvokedAnalyticsEventBuilderBase<HelmActionInvokedAnalyticsEvent>
    {
        public HelmActionInvokedAnalyticsEventBuilder(IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore, 
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
            IClock clock) : base(deploymentProcessStore, deploymentStore, runbookProcessStore, runbookStore, projectStore, lifecycleStore, clock)
        {
        }
        
        protected override async Task<IReadOnlyList<HelmActionInvokedAnalyticsEvent>> Build(IExecution deployment, string id,
            ActionEvent sourceEvent, DeploymentAction action, CancellationToken cancellationToken)
        {
            // Asks the base class whether the execution is in the last phase, so that flag can go
            // into the event.
            var lastPhase =  await IsLastPhase(deployment, cancellationToken);
            // The version is read from the action's property bag by its key and passed on as read.
            var clientVersion = GetPropertyValue(action, "Octopus.Action.Helm.ClientVersion");
            // Always yields exactly one event. Success is the negation of the source event's
            // Failed flag, and the timestamp comes from the injected clock at build time.
            return new [] { new HelmActionInvokedAnalyticsEvent(deployment.DeployedById.ToUserId(), Clock.GetUtcTime(), deployment.ProjectId, id, sourceEvent.ActionId, sourceEvent.ActionType, lastPhase, !sourceEvent.Failed, clientVersion) };
        }
    }
}
