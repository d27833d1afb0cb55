/*
 * Creates one worker from a command and returns it wrapped in a response. Handle checks that the
 * license allows one more worker, builds the worker, adds it to the worker store, publishes a
 * machine-added domain event through the broker and then maps the entity to a resource. Building
 * creates the endpoint, checks that an SSH endpoint's account is not scoped to environments or
 * tenants, allocates an id, picks or derives a slug, and finally assigns the machine policy and
 * worker pools, either of which can still reject the command. Every validation runs before
 * workerDocumentStore.Add, so a rejected command never reaches that call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Workers
{
    public class CreateWorkerCommandHandler : IHandleCommand<CreateWorkerCommand, CreateWorkerResponse> 
    {
        readonly ILicenseChecker licenseChecker;
        readonly IDocumentStore<Worker, string> workerDocumentStore;
        readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly IOctopusPrincipalInternal principal;
        readonly ICreateEndpointFromEndpointResource endpointCreator;
        readonly ICreateWorkerResourceFromWorker resourceCreator;
        readonly IDomainEventBroker domainEventBroker;
        readonly ISlugProvider<Worker, string> slugProvider;

        public CreateWorkerCommandHandler(ILicenseChecker licenseChecker,
            IDocumentStore<Worker, string> workerDocumentStore,
            IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            IOctopusPrincipalInternal principal,
            ICreateEndpointFromEndpointResource endpointCreator,
            ICreateWorkerResourceFromWorker resourceCreator,
            IDomainEventBroker domainEventBroker,
            ISlugProvider<Worker, string> slugProvider)
        {
            this.licenseChecker = licenseChecker;
            this.workerDocumentStore = workerDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.accountDocumentStore = accountDocumentStore;
            this.principal = principal;
            this.endpointCreator = endpointCreator;
            this.resourceCreator = resourceCreator;
            this.domainEventBroker = domainEventBroker;
            this.slugProvider = slugProvider;
        }

        public async Task<CreateWorkerResponse> Handle(CreateWorkerCommand command, CancellationToken cancellationToken)
        {
            // Asks for room for exactly one worker, unlike the batch handler, which passes its
            // batch size.
            EnsureLicenseAllowsMoreWorkers();

            var worker = await CreateWorker(command, cancellationToken);
            // Added before the event is published, so the event refers to a worker that has
            // already been passed to the store.
            await workerDocumentStore.Add(worker, cancellationToken);
            await RaiseMachineCreatedDomainEvent(worker, cancellationToken);

            // The resource is built from the same in-memory entity that was added, including the
            // policy and pools assigned during creation.
            var response = new CreateWorkerResponse(await resourceCreator.Create(worker, cancellationToken));
            return response;
        }

        void EnsureLicenseAllowsMoreWorkers()
        {
            if (!licenseChecker.CanSafelyAddWorkers(1))
            {
                throw new DomainException("You cannot create another worker. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }
        }

        async Task RaiseMachineCreatedDomainEvent(Worker worker, CancellationToken cancellationToken)
        {
            // The event is published through the injected broker here, instead of being raised on
            // the entity's DomainEvents as in the batch handler.
            var domainEvent = new SomethingHappenedToAMachineDomainEvent(worker, MachineEventType.MachineAdded);
            await domainEventBroker.Publish(domainEvent, cancellationToken);
        }

        async Task<Worker> CreateWorker(CreateWorkerCommand command, CancellationToken cancellationToken)
        {
            var endpoint = await GetEndpoint(command, cancellationToken);
            // The account check runs straight after the endpoint exists and before an id is
            // allocated, so a scoped account stops creation early.
            await EnsureAccountIsAvailableGlobally(endpoint, cancellationToken);

            var workerId = await workerDocumentStore.AllocateId(cancellationToken);
            // A non-empty slug from the command wins; otherwise one is derived from the untrimmed
            // name, scoped to the command's space.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Worker>(command.SpaceId), cancellationToken);
            var worker = new Worker(command.SpaceId, workerId.ToWorkerId(), command.Name.Trim(), slug, endpoint, command.IsDisabled, command.SkipInitialHealthCheck);

            // Policy and pools are set on the constructed worker, so both lookups run after an id
            // has already been allocated.
            await SetMachinePolicy(command, worker, cancellationToken);
            await SetWorkerPoolIds(command, worker, cancellationToken);
            return worker;
        }

        async Task<Endpoint> GetEndpoint(CreateWorkerCommand command, CancellationToken cancellationToken)
        {
            // Accepted kinds are listening, polling and Kubernetes tentacles and SSH; any other
            // endpoint resource, or null, throws before the endpoint creator is called.
            if (!(command.Endpoint is ListeningTentacleEndpointResource || command.Endpoint is PollingTentacleEndpointResource || command.Endpoint is SshEndpointResource || command.Endpoint is KubernetesTentacleEndpointResource))
            {
                throw new DomainException("Only tentacles and ssh machines can be workers.");
            }

            return await endpointCreator.Create(command.Endpoint, cancellationToken);
        }

        async Task SetMachinePolicy(CreateWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            if (command.MachinePolicyId == null)
            {
                // With no policy in the command, the first policy flagged IsDefault is used; none
                // flagged means the command fails.
                var machinePolicyDefault = await machinePolicyDocumentStore.AsUserWithAllPermissions().Query().Where(p => p.IsDefault)
                    .FirstOrDefaultAsync(cancellationToken);

                if (machinePolicyDefault == null)
                {
                    throw new DomainException("Could not find the default machine policy.");
                }

                // Passes the default policy's Id directly, where the batch handler converts it to
                // a MachinePolicyId first.
                worker.ChangeMachinePolicy(machinePolicyDefault.Id);
            }
            else
            {
                //we don't care about the result here, just make sure machine policy exists
                await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(command.MachinePolicyId.Value, cancellationToken);

                // The id from the command is applied only after the lookup above has run.
                worker.ChangeMachinePolicy(command.MachinePolicyId.Value);
            }
        }

        async Task SetWorkerPoolIds(CreateWorkerCommand command, Worker worker, CancellationToken cancellationToken)
        {
            // All requested pools are loaded in one call, and the loaded pool entities, not the
            // raw ids, are what the worker receives at the end.
            var workerPools = await workerPoolDocumentStore.AsUserWithAllPermissions()
                .GetManyAsync(command.WorkerPoolIds.Select(p => p.Value).ToArray(), cancellationToken);
            
            // With pools Build and Dynamic where only Build accepts workers, the error lists
            // 'Dynamic' and no pools are assigned.
            var unsupportedWorkerPools = workerPools.Where(x => !x.CanAddWorkers).ToList();

            if (unsupportedWorkerPools.Any())
            {
                var unsupportedWorkerPoolsString = string.Join(", ", unsupportedWorkerPools.Select(x => $"'{x.Name}'"));
                throw new DomainException($"Worker Pools {unsupportedWorkerPoolsString} do not support adding workers directly");
            }
            
            worker.ChangeWorkerPoolIds(workerPools);
        }

        async Task EnsureAccountIsAvailableGlobally(Endpoint endpoint, CancellationToken cancellationToken)
        {
            // Only SSH endpoints carry an account to check; tentacle endpoints pass through
            // without any lookup.
            if (endpoint is SshEndpoint sshEndpoint)
            {
                var account = await accountDocumentStore.AsUserWithAllPermissions().GetAsync(sshEndpoint.AccountId, cancellationToken);

                // An account limited to any environment or tenant is refused, since a worker must
                // be able to use it without either.
                if (account.EnvironmentIds.Any() || account.TenantIds.Any())
                {
                    throw new DomainException("The account applied to this endpoint is not available globally for the worker.");
                }
            }
        }
    }
}
