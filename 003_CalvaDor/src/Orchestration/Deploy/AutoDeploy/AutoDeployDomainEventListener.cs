/*
 * Turns auto-deploy trigger outcomes into audit events. Raise ignores anything that is not an
 * AutoDeployEvent of type Succeeded or Failed. For those it opens a throttled retriable
 * transaction, loads the release, builds the event text from the project, release and target
 * machines, and stores the event against the release before committing. EventCategoryFromEventType
 * supplies both the event category and the opening words that BuildEvent places at the start of
 * the text.
 */
using Nevermore;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using System;

namespace CalvaDor.Orchestration.Deploy.AutoDeploy
{
    public class AutoDeployDomainEventListener : IObserveDomainEvents
    {
        readonly IRelationalStore store;
        readonly IEventStore eventStore;

        public AutoDeployDomainEventListener(IRelationalStore store, IEventStore eventStore)
        {
            this.store = store;
            this.eventStore = eventStore;
        }

        public void Raise(DomainEvent domainEvent)
        {
            var autoDeployEvent = domainEvent as AutoDeployEvent;

            if (autoDeployEvent == null) return;
            // Other auto-deploy event types stop here, so the default branch of
            // EventCategoryFromEventType is not reached from Raise.
            if (autoDeployEvent.EventType != AutoDeployEventType.Succeeded && autoDeployEvent.EventType != AutoDeployEventType.Failed) return;

            AutoDeployItem autoDeployItem = autoDeployEvent.AutoDeployItem;

            // Loading the release, building the event and storing it all share this one
            // transaction; the event is written only when Commit is reached.
            using (var transaction = store.BeginTransaction(RetriableOperation.Throttled, "AutoDeployDomainEventListener"))
            {
                var release = transaction.Load<Release>(autoDeployItem.ReleaseId);

                eventStore.Store(transaction, BuildEvent(autoDeployEvent, transaction), release);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Loads the release and its project through the caller's transaction and composes text
        /// such as 'Auto-deploy trigger succeeded for &lt;project&gt; release 1.2.0 to web01 and
        /// web02'.
        /// </summary>
        static EventBuilder BuildEvent(AutoDeployEvent autoDeployEvent, IRelationalTransaction transaction)
        {
            string categoryMessage;
            var category = EventCategoryFromEventType(autoDeployEvent.EventType, out categoryMessage);
            var autoDeployItem = autoDeployEvent.AutoDeployItem;
            Release release = transaction.Load<Release>(autoDeployItem.ReleaseId);
            var project = transaction.Load<Project>(release.ProjectId);

            var eventBuilder = Event.Build(category)
                .Append($"{categoryMessage} for ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id);
            // Details are attached only when the event carries them; a null value leaves the
            // builder without details.
            if (autoDeployEvent.Details != null)
                eventBuilder.WithDetails(autoDeployEvent.Details);
            // count only tells the first machine, prefixed ' to ', from every later one, prefixed
            // ' and '. With no machines the text ends after the release reference.
            var count = 0;
            foreach (AutoDeployMachine autoDeployMachine in autoDeployItem.Machines)
            {
                Machine machine = autoDeployMachine.Machine;
                eventBuilder = eventBuilder.Append(count == 0 ? " to " : " and ").AppendReference(machine.Name, machine.Id);
                count++;
            }

            return eventBuilder;
        }

        /// <summary>
        /// Returns the category and, through the out parameter, the sentence opening. Any type
        /// other than Succeeded or Failed throws.
        /// </summary>
        static EventCategory EventCategoryFromEventType(AutoDeployEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case AutoDeployEventType.Succeeded:
                    categoryMessage = "Auto-deploy trigger succeeded";
                    return EventCategory.AutoDeployTriggerSucceeded;

                case AutoDeployEventType.Failed:
                    categoryMessage = "Auto-deploy trigger is blocked from deploying";
                    return EventCategory.AutoDeployTriggerFailed;

                default:
                    throw new Exception($"Unsupported auto-deploy event type: {type}");
            }
        }
    }
}
