/*
 * Writes an audit event for six deployment lifecycle changes: started, resumed, succeeded, failed,
 * manual intervention required, and guided failure resolved by retry. Raise filters
 * DeploymentEvent instances to those six types. Within one throttled retriable transaction it then
 * builds the event and stores it against the deployment before committing. BuildEvent loads the
 * project, environment, release and, for tenanted deployments, the tenant, while
 * EventCategoryFromEventType maps each type to its category and verb phrase.
 */
using Nevermore;
using Octopus.Core.Model.Environments;
using System;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.Orchestration.Deploy.AutoDeploy
{
    public class DeploymentDomainEventListener : IObserveDomainEvents
    {
        readonly IRelationalStore store;
        readonly IEventStore eventStore;

        public DeploymentDomainEventListener(IRelationalStore store, IEventStore eventStore)
        {
            this.store = store;
            this.eventStore = eventStore;
        }

        public void Raise(DomainEvent domainEvent)
        {
            var deploymentEvent = domainEvent as DeploymentEvent;

            if (deploymentEvent == null) return;
            // Any other deployment event type is dropped here. This list matches the cases in
            // EventCategoryFromEventType, so a type added only to this list throws, and a type
            // added only to the switch is silently ignored.
            if (deploymentEvent.EventType != DeploymentEventType.Started
                && deploymentEvent.EventType != DeploymentEventType.Resumed
                && deploymentEvent.EventType != DeploymentEventType.Succeeded
                && deploymentEvent.EventType != DeploymentEventType.DeployFailed
                && deploymentEvent.EventType != DeploymentEventType.FailedPendingIntervention
                && deploymentEvent.EventType != DeploymentEventType.GuidedFailureInProgressResolvedByRetry) return;

            Deployment deployment = deploymentEvent.Deployment;

            // The lookups in BuildEvent and the store run inside this transaction; nothing is
            // written unless Commit is reached.
            using (var transaction = store.BeginTransaction(RetriableOperation.Throttled, "DeploymentDomainEventListener"))
            {
                eventStore.Store(transaction, BuildEvent(deploymentEvent, deployment, transaction), deployment);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Composes text in the order deployment, verb phrase, project, release and environment,
        /// for example '&lt;deployment&gt; started for &lt;project&gt; release 1.2.0 to
        /// Production'.
        /// </summary>
        static EventBuilder BuildEvent(DeploymentEvent deploymentEvent, Deployment deployment, IRelationalTransaction transaction)
        {
            string messageFormat;
            EventCategory category = EventCategoryFromEventType(deploymentEvent.EventType, out messageFormat);
            var project = transaction.Load<Project>(deployment.ProjectId);
            var environment = transaction.Load<DeploymentEnvironment>(deployment.EnvironmentId);
            var release = transaction.Load<Release>(deployment.ReleaseId);

            var eventBuilder = Event.Build(category)
                .AppendReference(deployment.Name, deployment.Id)
                .Append($" {messageFormat} ")
                .Append(" for ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id)
                .Append(" to ")
                .AppendReference(environment.Name, environment.Id);

            // The tenant is loaded and appended only when the deployment has a tenant id, which
            // extends the text to '... to Production for <tenant>'.
            if (deployment.TenantId != null)
            {
                var tenant = transaction.Load<Tenant>(deployment.TenantId);

                eventBuilder = eventBuilder.Append(" for ")
                    .AppendReference(tenant.Name, tenant.Id);
            }

            // Marks the event as related to the deployment id as well, then returns the builder to
            // Raise.
            return eventBuilder.AlsoRelatesTo(deployment.Id);
        }

        /// <summary>
        /// Each supported type yields a category plus the phrase placed after the deployment name.
        /// For example, FailedPendingIntervention gives GuidedFailureInterventionRequired and
        /// 'requires manual intervention'. Any unsupported type throws.
        /// </summary>
        static EventCategory EventCategoryFromEventType(DeploymentEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case DeploymentEventType.Started:
                    categoryMessage = "started";
                    return EventCategory.DeploymentStarted;

                case DeploymentEventType.Resumed:
                    categoryMessage = "resumed";
                    return EventCategory.DeploymentResumed;

                case DeploymentEventType.Succeeded:
                    categoryMessage = "succeeded";
                    return EventCategory.DeploymentSucceeded;

                case DeploymentEventType.DeployFailed:
                    categoryMessage = "failed";
                    return EventCategory.DeploymentFailed;

                case DeploymentEventType.FailedPendingIntervention:
                    categoryMessage = "requires manual intervention";
                    return EventCategory.GuidedFailureInterventionRequired;

                case DeploymentEventType.GuidedFailureInProgressResolvedByRetry:
                    categoryMessage = "encountered guided failure";
                    return EventCategory.GuidedFailureInterventionHappened;

                default:
                    throw new Exception($"Unsupported deployment event type: {type}");
            }
        }
    }
}
