/*
 * Records an audit event for a deployment when a deployment event arrives. Handle opens a
 * transaction, loads the deployment, builds the message with DeploymentEventBuilder from the event
 * type, stores it against the deployment and commits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Deployment = Octopus.Core.Model.Projects.Deployment;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.AutoDeploy
{
    public class DeploymentDomainEventListener : IHandleEvent<DeploymentEvent>
    {
        private readonly IRawRelationalStore store;
        private readonly IRawEventStore eventStore;

        public DeploymentDomainEventListener(IRawRelationalStore store, IRawEventStore eventStore)
        {
            this.store = store;
            this.eventStore = eventStore;
        }
        
        public async Task Handle(DeploymentEvent e, CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync(nameof(DeploymentDomainEventListener), cancellationToken);

            var deployment = await transaction.LoadRequiredAsync<Deployment, DeploymentId>(e.DeploymentId, cancellationToken);
            
            // The space id comes from the loaded deployment, not from the event, and the stored
            // event is tied to that deployment through ForModel.
            await eventStore.StoreAsync(transaction, DeploymentEventBuilder.BuildEvent(e.EventType, deployment, transaction, deployment.SpaceId).ForModel(deployment), cancellationToken);
             
            await transaction.CommitAsync(cancellationToken);
        }
    }
}
