/*
 * Keeps the polling endpoint distributor in step with machine changes by handling machine created,
 * modified and deleted events on every node. Created and modified events look the machine up,
 * first as a worker and then as a deployment target. They hand its thumbprint to the distributor
 * only when its endpoint carries one. Deleting a tentacle triggers a full reconfigure, so a
 * removed machine's thumbprint can be dropped.
 */
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Communications;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.Machines.Rules.WhenAMachineIsCreatedModifiedOrDeleted
{
    public class UpdateTheHalibutTrustedFingerprints :
        IEventuallyHandleEventOnEveryNode<MachineCreatedEventV2>,
        IEventuallyHandleEventOnEveryNode<MachineModifiedEventV2>,
        IEventuallyHandleEventOnEveryNode<MachineDeletedEventV3>
    {
        readonly IDocumentStore<Octopus.Core.Model.Machines.Workers.Worker, string> workerDocumentStore;
        readonly IDocumentStore<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IPollingEndpointDistributor pollingEndpointDistributor;

        public UpdateTheHalibutTrustedFingerprints(
            IDocumentStore<Octopus.Core.Model.Machines.Workers.Worker, string> workerDocumentStore,
            IDocumentStore<Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
            IPollingEndpointDistributor pollingEndpointDistributor)
        {
            this.workerDocumentStore = workerDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.pollingEndpointDistributor = pollingEndpointDistributor;
        }

        public async Task Handle(MachineCreatedEventV2 e, CancellationToken cancellationToken)
        {
            await HandleCreatedOrModified(e.MachineId, cancellationToken);
        }

        public async Task Handle(MachineModifiedEventV2 e, CancellationToken cancellationToken)
        {
            await HandleCreatedOrModified(e.MachineId, cancellationToken);
        }

        /// <summary>
        /// Shared by the created and modified handlers. An id found in neither store, or a machine
        /// whose endpoint has no thumbprint, leaves the distributor untouched.
        /// </summary>
        async Task HandleCreatedOrModified(MachineId machineId, CancellationToken cancellationToken)
        {
            var worker = await workerDocumentStore.GetOrNullAsync(machineId.Value, cancellationToken);
            // The worker store wins: the deployment target store is queried only when no worker
            // has this id. The cast lets either result be handled as a Machine.
            var machine = worker ?? (Octopus.Core.Model.Machines.Machine)await deploymentTargetDocumentStore.GetOrNullAsync(machineId.Value, cancellationToken);

            if (machine?.Endpoint is IEndpointWithThumbprint endpointWithThumbprint)
            {
                // Only the thumbprint is passed, and the distributor decides whether any
                // reconfiguration is needed.
                pollingEndpointDistributor.ReconfigureIfMissingThumbprint(endpointWithThumbprint.Thumbprint);
            }
        }

        public async Task Handle(MachineDeletedEventV3 e, CancellationToken cancellationToken)
        {
            // Awaiting a completed task does no work; it only gives the async method something to
            // await.
            await Task.CompletedTask;

            // Deletions of machines that are not tentacles change nothing here.
            if (e.IsTentacle)
            {
                // Ensure any recently deleted machine's thumbprint are removed when possible also.
                pollingEndpointDistributor.Reconfigure();
            }
        }
    }
}
