/*
 * Applies a ModifyWorkerCommand to a stored worker. It loads the worker and records its disabled
 * flag and a hash of its pool ids. It then overwrites the name, disabled state, slug, endpoint,
 * machine policy and pools from the command. A DomainException thrown while mapping stops the
 * handler before the worker is saved. After the update is stored, it publishes a modified event,
 * plus extra machine events when the pool hash or the disabled flag changed, and answers with a
 * freshly built WorkerResource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources.Machines.Events;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Workers
{
    public class ModifyWorkerCommandHandler :
        IHandleCommand<ModifyWorkerCommand, ModifyWorkerResponse>
    {
        private readonly IDocumentStore<Worker, string> workerDocumentStore;
        private readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        private readonly IReadOnlyDocumentStore<User, UserId> userDocumentStore;
        private readonly ICreateWorkerResourceFromWorker resourceCreator;
        private readonly ICreateEndpointFromEndpointResource endpointCreator;
        private readonly IOctopusPrincipalInternal principal;
        private readonly IMediator mediator;
        private readonly IDomainEventBroker domainEventBroker;
        private readonly ISlugProvider<Worker, string> slugProvider;
        private readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;

        public ModifyWorkerCommandHandler(IDocumentStore<Worker, string> workerDocumentStore,
            IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<User, UserId> userDocumentStore,
            ICreateWorkerResourceFromWorker resourceCreator,
            ICreateEndpointFromEndpointResource endpointCreator,
            IOctopusPrincipalInternal principal,
            IMediator mediator,
            IDomainEventBroker domainEventBroker,
            ISlugProvider<Worker, string> slugProvider,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.userDocumentStore = userDocumentStore;
            this.resourceCreator = resourceCreator;
            this.endpointCreator = endpointCreator;
            this.principal = principal;
            this.mediator = mediator;
            this.domainEventBroker = domainEventBroker;
            this.slugProvider = slugProvider;
            this.accountDocumentStore = accountDocumentStore;
        }

        public async Task<ModifyWorkerResponse> Handle(ModifyWorkerCommand command, CancellationToken cancellationToken)
        {
            // Loads the current worker by the command's id; every step below mutates this one
            // in-memory instance.
            var worker = await workerDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            // Both values must be read before MapCommandToWorker runs, because mapping changes
            // them. RaiseWorkerUpdatedEvents compares against these snapshots to decide which
            // extra events to publish.
            var isDisabledBeforeMap = worker.IsDisabled;
            var eventTriggerHashBeforeMap = GetEventTriggerHash(worker);

            await MapCommandToWorker(command, worker, cancellationToken);

            // Saved before any domain event is published, so if the update throws, none of the
            // events in RaiseWorkerUpdatedEvents go out.
            await workerDocumentStore.Update(worker, cancellationToken);
            await RaiseWorkerUpdatedEvents(worker, isDisabledBeforeMap, eventTriggerHashBeforeMap, cancellationToken);
            return new ModifyWorkerResponse(await resourceCreator.Create(worker, cancellationToken));
        }

        private async Task MapCommandToWorker(ModifyWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            // Name is always replaced; only the disabled state and the slug below are applied
            // conditionally.
            worker.ChangeName(command.Name);

            // Disable or Enable and the mediator event run only on a real change, so resending the
            // current state publishes no MachineIsDisabledChangedEvent. This event goes out before
            // the endpoint, policy and pool checks below, so it is published even if one of those
            // checks throws and the worker is never saved.
            if (command.IsDisabled != worker.IsDisabled)
            {
                if (command.IsDisabled)
                    worker.Disable();
                else
                    worker.Enable();

                await mediator.Publish(new MachineIsDisabledChangedEvent(worker.Id.ToMachineId(),
                        command.IsDisabled,
                        principal.Id.ToUserId(),
                        worker.SpaceId
                    ),
                    cancellationToken);
            }

            // A null or empty slug in the command keeps the worker's existing slug, or gets a new
            // one, scoped to the command's space. Any non-empty slug is used exactly as given.
            var slug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.GetExistingOrNewSlug(worker, SlugScoping.ForSpace<Worker>(command.SpaceId), cancellationToken) : command.Slug;

            worker.ChangeSlug(slug);
            await UpdateEndpoint(command, worker, cancellationToken);
            await MapMachinePolicy(command, worker, cancellationToken);
            await MapWorkerPoolIds(command, worker, cancellationToken);
        }

        private async Task UpdateEndpoint(ModifyWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            var endpoint = await endpointCreator.Create(command.Endpoint, worker.Endpoint, cancellationToken);
            // As on create, a newly chosen SSH account must not be limited to environments or tenants.
            if (endpoint is SshEndpoint sshEndpoint && sshEndpoint.AccountId != (worker.Endpoint as SshEndpoint)?.AccountId)
            {
                var account = await accountDocumentStore.AsUserWithAllPermissions().GetAsync(sshEndpoint.AccountId, cancellationToken);
                // An account tied to even one environment or tenant is rejected. The throw happens
                // before ChangeEndpoint, so the worker's endpoint is left as it was.
                if (account.EnvironmentIds.Any() || account.TenantIds.Any())
                    throw new DomainException("The account applied to this endpoint is not available globally for the worker.");
            }
            worker.ChangeEndpoint(endpoint);
        }

        private async Task MapMachinePolicy(ModifyWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            if (command.MachinePolicyId == null)
            {
                // If no policy was specified, we use the default policy
                var policy = await machinePolicyDocumentStore.AsUserWithAllPermissions()
                    .Query()
                    .Where(p => p.IsDefault)
                    .FirstOrDefaultAsync(cancellationToken);
                // When no policy is marked IsDefault, the modify fails outright rather than
                // leaving the worker's current policy in place.
                if (policy == null)
                    throw new DomainException("Could not find the default machine policy.");

                worker.ChangeMachinePolicy(policy.Id);
                return;
            }

            await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(command.MachinePolicyId.Value, cancellationToken);
            worker.ChangeMachinePolicy(command.MachinePolicyId.Value);
        }

        private async Task MapWorkerPoolIds(ModifyWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            // Fetches every requested pool in one call, using the ids from the command.
            var workerPools = await workerPoolDocumentStore.AsUserWithAllPermissions()
                .GetManyAsync(command.WorkerPoolIds.Select(p => p.Value).ToArray(), cancellationToken);

            // Every requested pool must allow adding workers. For two pools named A and B that do
            // not, the message reads: Worker Pools 'A', 'B' do not support adding workers
            // directly, and nothing is saved.
            var nonDynamicPools = workerPools.Where(x => !x.CanAddWorkers).ToList();
            if (nonDynamicPools.Any())
            {
                var nonDynamicPoolsNames = string.Join(", ", nonDynamicPools.Select(x => $"'{x.Name}'"));
                throw new DomainException($"Worker Pools {nonDynamicPoolsNames} do not support adding workers directly");
            }

            // Receives the fetched pool objects rather than the raw ids from the command.
            worker.ChangeWorkerPoolIds(workerPools);
        }

        private async Task RaiseWorkerUpdatedEvents(Worker worker, bool isDisabledBeforeMap, int eventTriggerHashBeforeMap, CancellationToken cancellationToken)
        {
            await userDocumentStore.GetAsync(principal.Id.ToUserId(), cancellationToken);

            // The modified event is published on every call, even when no property actually
            // changed.
            var machineModifiedEvent = new MachineModifiedDomainEvent(worker);
            await domainEventBroker.Publish(machineModifiedEvent, cancellationToken);

            // Compares the pool-id hash with the snapshot taken in Handle; a change of pools
            // produces a MachineDeploymentRelatedPropertyWasUpdated event.
            if (GetEventTriggerHash(worker) != eventTriggerHashBeforeMap)
            {
                var somethingHappenedEvent = new SomethingHappenedToAMachineDomainEvent(worker, MachineEventType.MachineDeploymentRelatedPropertyWasUpdated, null);
                await domainEventBroker.Publish(somethingHappenedEvent, CancellationToken.None); // This should continue even if the request is cancelled
            }

            // Mirrors the disabled-state check in MapCommandToWorker, but publishes through the
            // domain event broker. It picks MachineDisabled or MachineEnabled from the new value.
            if (isDisabledBeforeMap != worker.IsDisabled)
            {
                var activityLogType = worker.IsDisabled ? MachineEventType.MachineDisabled : MachineEventType.MachineEnabled;
                var somethingHappenedEvent2 = new SomethingHappenedToAMachineDomainEvent(worker, activityLogType, null);
                await domainEventBroker.Publish(somethingHappenedEvent2, CancellationToken.None); // This should continue even if the request is cancelled
            }
        }

        /// <summary>
        /// Hashes the interpolated text of WorkerPoolIds, so two hashes match when that text
        /// matches. String hashes in .NET can differ between processes; that does no harm here
        /// because both values are computed within one Handle call.
        /// </summary>
        private static int GetEventTriggerHash(Worker worker)
        {
            var workerPoolIdString = $"{worker.WorkerPoolIds}";
            return string.Join(",", workerPoolIdString).GetHashCode();
        }
    }
}
