/*
 * Creates a batch of workers from one command, with every worker sharing the command's space,
 * worker pools, machine policy and initial health-check setting. Handle checks the license against
 * the batch size, rejects worker pools that do not accept direct additions, and resolves the
 * machine policy once, falling back to the default policy when none is given. Each worker then
 * gets its own endpoint, a newly allocated id and a slug, is added to the worker store, and raises
 * a machine-added domain event on itself. After the loop, the accounts behind any SSH endpoints
 * are checked for global availability, and all created entities are mapped to resources in one
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Workers
{
    public class CreateMultipleWorkersCommandHandler : IHandleCommand<CreateMultipleWorkersCommand, WorkerResource[]> 
    {
        readonly ILicenseChecker licenseChecker;
        /// <summary>
        /// The worker store is the only writable store in this handler; the policy, pool and
        /// account stores are read-only and serve validation or lookup.
        /// </summary>
        readonly IDocumentStore<Worker, string> workerDocumentStore;
        readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly ICreateEndpointFromEndpointResource endpointCreator;
        readonly ICreateWorkerResourceFromWorker resourceCreator;
        readonly ISlugProvider<Worker, string> slugProvider;

        public CreateMultipleWorkersCommandHandler(ILicenseChecker licenseChecker,
            IDocumentStore<Worker, string> workerDocumentStore,
            IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
            ICreateEndpointFromEndpointResource endpointCreator,
            ICreateWorkerResourceFromWorker resourceCreator,
            ISlugProvider<Worker, string> slugProvider)
        {
            this.licenseChecker = licenseChecker;
            this.workerDocumentStore = workerDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.accountDocumentStore = accountDocumentStore;
            this.endpointCreator = endpointCreator;
            this.resourceCreator = resourceCreator;
            this.slugProvider = slugProvider;
        }

        public async Task<WorkerResource[]> Handle(CreateMultipleWorkersCommand command, CancellationToken cancellationToken)
        {
            // The full batch size is checked up front, so the batch is accepted or refused as a
            // whole before any worker is built.
            EnsureLicenseAllowsMoreWorkers(command.Workers.Length);

            // Ensure this worker pool id is valid (implicitly)
            await ValidateWorkerPoolIds(command.WorkerPoolIds, cancellationToken);
            // Resolved once, before the loop, so every worker in the batch receives this same
            // policy id.
            var machinePolicyId = await ValidateMachinePolicyIdOrGetDefault(command.MachinePolicyId, cancellationToken);

            // Collects the entities that have been added, for the SSH account check and the
            // resource mapping that follow the loop.
            var createdWorkerEntities = new List<Worker>(command.Workers.Length);
            foreach (var worker in command.Workers)
            {
                // Endpoint, id and slug are produced per worker, while space, pools, policy and
                // the skip-health-check flag come from the command and are the same for all.
                var workerEntity = await CreateWorker(command.SpaceId, worker, command.WorkerPoolIds, machinePolicyId, command.SkipInitialHealthCheck, cancellationToken);
                await workerDocumentStore.Add(workerEntity, cancellationToken);

                createdWorkerEntities.Add(workerEntity);
                // The machine-added event is raised on the entity's own DomainEvents, not
                // published through a broker from this handler as the single-worker handler does.
                workerEntity.DomainEvents.Raise(new SomethingHappenedToAMachineDomainEvent(workerEntity, Resources.Machines.Events.MachineEventType.MachineAdded));
            }

            // Runs only after every worker in the batch has been built and added; OfType keeps
            // just the SSH endpoints, so a batch with none passes an empty sequence and nothing is
            // rejected.
            await EnsureAccountsAreAvailableGlobally(
                createdWorkerEntities.Select(e => e.Endpoint)
                    .OfType<SshEndpoint>(), cancellationToken);

            return await resourceCreator.CreateMany(createdWorkerEntities, cancellationToken);
        }

        void EnsureLicenseAllowsMoreWorkers(int count)
        {
            if (!licenseChecker.CanSafelyAddWorkers(count))
            {
                throw new DomainException($"You cannot create {count} worker(s). This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
            }
        }

        async Task ValidateWorkerPoolIds(ReadOnlyReferenceCollection<WorkerPoolId> workerPoolIds, CancellationToken cancellationToken)
        {
            // Loads all requested pools in one call and keeps those whose CanAddWorkers is false;
            // with pools Build, Dynamic and Ops where only Build accepts workers, the error names
            // 'Dynamic', 'Ops'.
            var unsupportedWorkerPools = (await workerPoolDocumentStore.AsUserWithAllPermissions("the system is validating the existence of worker pools, we're not modifying or altering them")
                    .GetManyAsync(workerPoolIds.Select(p => p.Value).ToArray(), cancellationToken))
                .Where(x => !x.CanAddWorkers).ToList();
            
            if (unsupportedWorkerPools.Any())
            {
                var unsupportedWorkerPoolsString = string.Join(", ", unsupportedWorkerPools.Select(x => $"'{x.Name}'"));
                throw new DomainException($"Worker Pools {unsupportedWorkerPoolsString} do not support adding workers directly");
            }
        }

        /// <summary>
        /// Builds one worker in memory without storing it: the endpoint comes first, so an
        /// unsupported endpoint type throws before an id is allocated.
        /// </summary>
        async Task<Worker> CreateWorker(SpaceId spaceId, CreateMultipleWorkersCommand.Worker command, ReadOnlyReferenceCollection<WorkerPoolId> workerPoolIds, MachinePolicyId machinePolicyId, bool skipInitialHealthCheck, CancellationToken cancellationToken)
        {
            var endpoint = await CreateEndpoint(command.Endpoint, cancellationToken);
            var workerId = await workerDocumentStore.AllocateId(cancellationToken);
            // A non-empty slug from the request is used as given; otherwise one is derived from
            // the name, scoped to the worker's space.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Worker>(spaceId), cancellationToken);

            // The stored name is trimmed, while slug derivation above receives the name as sent.
            var worker = new Worker(spaceId, workerId.ToWorkerId(), command.Name.Trim(), slug, endpoint, command.IsDisabled, skipInitialHealthCheck);
            worker.ChangeWorkerPoolIds(workerPoolIds);
            worker.ChangeMachinePolicy(machinePolicyId.Value);

            return worker;
        }

        async Task<Endpoint> CreateEndpoint(EndpointResource resource, CancellationToken cancellationToken)
        {
            // Four endpoint resource kinds are accepted: listening, polling and Kubernetes
            // tentacles, and SSH; any other kind, including null, fails these type tests and
            // throws.
            if (!(resource is ListeningTentacleEndpointResource || resource is PollingTentacleEndpointResource || resource is SshEndpointResource || resource is KubernetesTentacleEndpointResource))
            {
                throw new DomainException("Only tentacles and ssh machines can be workers.");
            }

            return await endpointCreator.Create(resource, cancellationToken);
        }

        /// <summary>
        /// Returns the policy id to apply to every worker: the default policy's id when none was
        /// given, otherwise the given id after it has been looked up.
        /// </summary>
        async Task<MachinePolicyId> ValidateMachinePolicyIdOrGetDefault(MachinePolicyId machinePolicyId, CancellationToken cancellationToken)
        {
            if (machinePolicyId == null)
            {
                // Picks the first policy flagged IsDefault; if none is flagged, the command fails
                // with the shared missing-default message.
                var machinePolicyDefault = await machinePolicyDocumentStore.AsUserWithAllPermissions().Query().Where(p => p.IsDefault)
                    .FirstOrDefaultAsync(cancellationToken);

                if (machinePolicyDefault == null)
                {
                    throw new DomainException(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
                }

                return machinePolicyDefault.Id.ToMachinePolicyId();
            }

            // The loaded policy is discarded; this call serves only as a lookup of the given id
            // before that id is returned unchanged.
            await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(machinePolicyId.Value, cancellationToken);

            return machinePolicyId;
        }

        async Task EnsureAccountsAreAvailableGlobally(IEnumerable<SshEndpoint> sshEndpoints, CancellationToken cancellationToken)
        {
            // Distinct keeps one lookup per account: three SSH workers on account A and one on
            // account B fetch just A and B.
            var allAccountIds = sshEndpoints.Select(s => s.AccountId).Distinct().ToArray();
            var allAccounts = await accountDocumentStore.AsUserWithAllPermissions("we are acting as the system, validating accounts, not modifying or viewing them.")
                .GetManyAsync(allAccountIds, cancellationToken);

            foreach (var account in allAccounts)
            {
                // An account limited to any environment or tenant fails the whole batch, since
                // workers are not tied to environments or tenants.
                if (account.EnvironmentIds.Any() || account.TenantIds.Any())
                {
                    throw new DomainException("The account applied to one or more SSH Endpoints is not available globally for the worker.");
                }
            }
        }
    }
}
