/*
 * Handles auto-deploy events by writing an audit event for the release they concern. Handle opens
 * a relational transaction, loads the release and looks up the distinct deployment targets named
 * by the event. It then builds the message through BuildEvent, stores it against the release and
 * commits. BuildEvent maps the event type to a category and opening phrase, loads the project
 * through the same transaction, and appends references to the project, the release and each
 * target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DomainEvents.MessageContracts.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.AutoDeploy
{
    public class AutoDeployDomainEventListener : IHandleEvent<AutoDeployEventV2>
    {
        private readonly IRawRelationalStore store;
        private readonly IRawEventStore eventStore;
        private readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public AutoDeployDomainEventListener(
                IRawRelationalStore store,
                IRawEventStore eventStore,
                IDocumentStore<DeploymentTarget, string> machineDocumentStore
            )
        {
            this.store = store;
            this.eventStore = eventStore;
            deploymentTargetDocumentStore = machineDocumentStore;
        }
        
        public async Task Handle(AutoDeployEventV2 e, CancellationToken cancellationToken)
        {
            // The transaction is disposed when Handle ends; storing the event happens inside it
            // and is committed as the final step.
            using var transaction = await store.BeginTransactionAsync(nameof(AutoDeployDomainEventListener), cancellationToken);

            var release = await transaction.LoadAsync<Release, ReleaseId>(e.ReleaseId, cancellationToken);
            
            var deploymentTargets = await deploymentTargetDocumentStore.TryGetManyAsync(
                        e.DeploymentTargetIds.Distinct().ToList(), cancellationToken);

            await eventStore.StoreAsync(transaction, BuildEvent(e, transaction, e.SpaceId, deploymentTargets).ForModel(release), cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }

        static EventBuilder BuildEvent(AutoDeployEventV2 autoDeployEvent, IRawRelationalTransaction transaction, SpaceId spaceId, IReadOnlyList<DeploymentTarget> deploymentTargets)
        {
            // Any event type other than the two supported ones throws here, before anything is
            // loaded from the transaction.
            var eventCategory = EventCategoryFromEventType(autoDeployEvent.EventType, out var categoryMessage);

            var release = transaction.LoadRequired<Release, ReleaseId>(autoDeployEvent.ReleaseId);
            // The project is found through the release's ProjectId and read within the caller's
            // transaction.
            var project = transaction.LoadRequired<Project>(release.ProjectId.Value);

            var builder = Event.Build(eventCategory, spaceId)
                .Append(categoryMessage + " for ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id);

            if (autoDeployEvent.Details != null)
            {
                builder.WithDetails(autoDeployEvent.Details);
            }
            
            // Targets are joined with " to " before the first and " and " before the rest, so T1,
            // T2, T3 give "... to T1 and T2 and T3". With no targets, no destination text is
            // added.
            var index = 0;
            foreach (var deploymentTarget in deploymentTargets)
            {
                builder = builder
                    .Append(index == 0 ? " to " : " and ")
                    .AppendReference(deploymentTarget.Name, deploymentTarget.Id);
                index++;
            }

            return builder;
        }

        /// <summary>
        /// Returns the category and sets the phrase that opens the message. For example,
        /// AutoDeployTriggerBlocked gives "Auto-deploy trigger is blocked from deploying for
        /// &lt;project&gt; release &lt;version&gt;".
        /// </summary>
        static EventCategory EventCategoryFromEventType(AutoDeployEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case AutoDeployEventType.AutoDeployTriggerSucceeded:
                    categoryMessage = "Auto-deploy trigger succeeded";
                    return Octopus.Core.Model.Events.EventCategory.AutoDeployTriggerSucceeded;
                case AutoDeployEventType.AutoDeployTriggerBlocked:
                    categoryMessage = "Auto-deploy trigger is blocked from deploying";
                    return Octopus.Core.Model.Events.EventCategory.AutoDeployTriggerBlocked;
                default:
                    throw new Exception($"Unsupported auto-deploy event type: {type}");
            }
        }
    }
}
