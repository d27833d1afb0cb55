/*
 * Builds domain events and passes each one synchronously to every registered observer, one after
 * another in the collection's order. Most Raise methods only wrap their arguments in an event
 * object. RaiseReleaseCreatedEvent first loads the release's project and channel so that the event
 * carries their names as well as their ids. Because observers run on the caller's thread, an
 * exception from one observer keeps the later observers from seeing the event and reaches the
 * caller.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.DomainEvents
{
    public class DomainEventService : IDomainEventService
    {
        /// <summary>
        /// Enumerated on every raise; an empty collection turns each Raise method into a no-op.
        /// </summary>
        readonly ICollection<IObserveDomainEvents> eventObservers;
        private readonly IRawRelationalStore store;

        public DomainEventService(ICollection<IObserveDomainEvents> eventObservers, IRawRelationalStore store)
        {
            this.eventObservers = eventObservers;
            this.store = store;
        }

        public void RaiseServerStartedEvent()
        {
            RaiseEvent(new ServerStartedEvent());
        }

        public void RaiseServerStoppedEvent()
        {
            RaiseEvent(new ServerStoppedEvent());
        }

        public void RaiseReleaseCreatedEvent(Model.Projects.Release release, IOctopusPrincipal principal)
        {
            // Opened only to load the project and channel; it is disposed without a commit, and
            // the event is raised while it is still open.
            using (var transaction =
                store.BeginTransaction("DomainEventService"))
            {
                var project = transaction.Load<Model.Projects.Project>(release.ProjectId.Value);
                var channel = transaction.Load<Model.Projects.Channel>(release.ChannelId.Value);
                // Names are copied into plain strings, so observers get the values as they were
                // when the release was raised rather than the loaded documents.
                var releaseCreatedEvent = new ReleaseCreatedEvent
                {
                    ProjectId = project.Id,
                    Project = project.Name,
                    Version = release.Version,
                    ChannelId = channel.Id,
                    Channel = channel.Name,
                    CreatedBy = principal.Name
                };

                RaiseEvent(releaseCreatedEvent);
            }
        }

        public void RaiseAutoDeployEvent(AutoDeployEventType eventType, Model.AutoDeploy.AutoDeployItem autoDeployItem, string details)
        {
            var autoDeployEvent = new AutoDeployEvent(eventType, autoDeployItem, details);
            RaiseEvent(autoDeployEvent);
        }

        public void RaiseDeploymentEvent(DeploymentEventType eventType, Model.Projects.Deployment deployment)
        {
            var deploymentEvent = new DeploymentEvent { EventType = eventType, Deployment = deployment };
            RaiseEvent(deploymentEvent);
        }

        public void RaiseMachineEvent(MachineEventType eventType, Model.Machines.Machine machine, string details = null)
        {
            var machineEvent = new MachineEvent { EventType = eventType, Machine = machine, Details = details };
            RaiseEvent(machineEvent);
        }

        public void RaiseSpaceDeletedEvent(string spaceId)
        {
            RaiseEvent(new SpaceDeletedEvent(spaceId));
        }

        /// <summary>
        /// Shared by every Raise method.
        /// </summary>
        void RaiseEvent(DomainEvent domainEvent)
        {
            foreach (var eventObserver in eventObservers)
            {
                eventObserver.Raise(domainEvent);
            }
        }
    }
}
