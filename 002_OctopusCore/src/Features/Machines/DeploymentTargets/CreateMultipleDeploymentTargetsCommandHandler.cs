/*
 * Creates a batch of deployment targets from one command whose tenant, role, environment and
 * machine policy settings are shared by every item, and returns their API resources. Handle
 * resolves those shared settings once, then for each item builds an entity through
 * CreateDeploymentTarget, validates it, adds it to the store and raises a machine-added domain
 * event on it. After the loop the license is checked against per-type counts of the new targets.
 * Resources are then mapped for the whole batch, and one created event naming every new ID is
 * published through the mediator. The internal static helpers take their stores and services as
 * arguments and use no instance state.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class CreateMultipleDeploymentTargetsCommandHandler : IHandleCommand<CreateMultipleDeploymentTargetsCommand, MachineResource[]>
    {
        readonly ICreateEndpointFromEndpointResource endpointCreator;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IEndpointService endpointService;
        readonly ISlugProvider<DeploymentTarget, string> slugProvider;
        readonly ICreateMachineResourceFromDeploymentTarget machineResourceCreator;
        readonly ILicenseChecker licenseChecker;
        readonly IMediator mediator;
        readonly DeploymentTargetValidator deploymentTargetValidator;

        public CreateMultipleDeploymentTargetsCommandHandler(
            ICreateEndpointFromEndpointResource endpointCreator,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IEndpointService endpointService,
            ISlugProvider<DeploymentTarget, string> slugProvider,
            ICreateMachineResourceFromDeploymentTarget machineResourceCreator,
            ILicenseChecker licenseChecker,
            IMediator mediator,
            DeploymentTargetValidator deploymentTargetValidator)
        {
            this.endpointCreator = endpointCreator;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.endpointService = endpointService;
            this.slugProvider = slugProvider;
            this.machineResourceCreator = machineResourceCreator;
            this.licenseChecker = licenseChecker;
            this.mediator = mediator;
            this.deploymentTargetValidator = deploymentTargetValidator;
        }

        public async Task<MachineResource[]> Handle(CreateMultipleDeploymentTargetsCommand command, CancellationToken cancellationToken)
        {
            // Resolved once for the whole batch, so an invalid tenant setting throws before any
            // entity is built or stored.
            var tenantedDeploymentParticipation = ResolveTenantedDeploymentParticipation(command.TenantedDeploymentParticipation, command.TenantIds, command.TenantTags);
            // Tenant tags arrive as canonical names and are mapped to tag IDs, the form the entity
            // constructor receives.
            var tenantTags = command.TenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName).ToArray();

            // Roles are normalized against the deployment target store once, and every item
            // receives the same list.
            var roles = await DeploymentTargetTagHelper.NormalizeRoles(deploymentTargetDocumentStore, command.Roles, cancellationToken);
            var environmentIds = command.EnvironmentIds.Select(e => e.Value).ToList();
            // Environments and tenants are loaded through the all-permissions view of their stores
            // and shared by every item in the batch.
            var environments = await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(environmentIds, cancellationToken);
            var tenants = await GetTenants(tenantDocumentStore, command.TenantIds, cancellationToken);
            // A null policy ID falls back to the store's default policy, so every item ends up
            // with a policy.
            var machinePolicy = await GetMachinePolicyOrDefault(machinePolicyDocumentStore, command.MachinePolicyId, cancellationToken);

            var createdDeploymentTargetEntities = new List<DeploymentTarget>(command.DeploymentTargets.Length);
            foreach (var item in command.DeploymentTargets)
            {
                // Each item gets its own name, slug, endpoint and allocated ID, while the shared
                // tenant, role, environment and policy values are passed to every item unchanged.
                var deploymentTargetEntity = await CreateDeploymentTarget(command.SpaceId, item, tenantedDeploymentParticipation, tenantTags, roles, environments, tenants, machinePolicy, command.SkipInitialHealthCheck, cancellationToken);
                // Validation runs before Add, so an invalid item is never added, but its exception
                // leaves the loop and the items after it are not processed.
                await deploymentTargetValidator.Validate(deploymentTargetEntity, cancellationToken);
                await deploymentTargetDocumentStore.Add(deploymentTargetEntity, cancellationToken);
                createdDeploymentTargetEntities.Add(deploymentTargetEntity);

                // Notify any DomainEvent handlers
                deploymentTargetEntity.DomainEvents.Raise(new SomethingHappenedToAMachineDomainEvent(deploymentTargetEntity, MachineEventType.MachineAdded));
            }

            // Only this batch's new targets are counted, grouped by endpoint type. For example,
            // types A, A, B ask the checker about (A, 2) and (B, 1).
            EnsureLicenseAllowsMoreDeploymentTargets(licenseChecker, createdDeploymentTargetEntities.Select(t => t.Endpoint.DeploymentTargetType));

            // All created entities are mapped to resources in one call, and the returned array is
            // what Handle returns.
            var result = await machineResourceCreator.CreateMany(createdDeploymentTargetEntities, cancellationToken);

            // One created event covers the whole batch and is published after the resources are
            // mapped.
            await RaiseApiEvents(createdDeploymentTargetEntities, cancellationToken);

            return result;
        }

        /// <summary>
        /// Groups the types and asks the checker once per distinct type whether that many more
        /// machines can be added. The first refused type throws a DomainException, and an empty
        /// sequence passes without a call.
        /// </summary>
        internal static void EnsureLicenseAllowsMoreDeploymentTargets(ILicenseChecker licenseChecker, IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTargetType> deploymentTargetTypes)
        {
            var counts = from t in deploymentTargetTypes
                         group t by t
                into g
                         select (g.Key, g.Count());
            foreach (var (targetType, newCount) in counts)
            {
                var licenseAllowsNewCount = licenseChecker.CanSafelyAddMachines(targetType, newCount);
                if (!licenseAllowsNewCount)
                {
                    throw new DomainException("You cannot create another target. This will exceed the limits of your current license. Please contact sales@vendor.example to upgrade your license.");
                }
            }
        }

        internal static TenantedDeploymentMode ResolveTenantedDeploymentParticipation(TenantedDeploymentMode? tenantedDeploymentMode, ReadOnlyReferenceCollection<TenantId> tenantIds, ReadOnlyReferenceCollection tenantTags)
        {
            // Any tenant ID or any tenant tag counts as an association with tenants.
            var hasAssociatedWithTenants = tenantIds.Count != 0 || tenantTags.Count != 0;
            // A missing mode is treated as Untenanted, so a null mode with tenants becomes
            // Tenanted and a null mode without tenants stays Untenanted.
            var mode = tenantedDeploymentMode ?? TenantedDeploymentMode.Untenanted;

            if (mode == TenantedDeploymentMode.Untenanted && hasAssociatedWithTenants)
            {
                return TenantedDeploymentMode.Tenanted;
            }

            if (mode == TenantedDeploymentMode.Tenanted && !hasAssociatedWithTenants)
            {
                throw new DomainException("You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
            }

            // Any other combination, including modes other than Tenanted and Untenanted, is
            // returned as requested.
            return mode;
        }

        /// <summary>
        /// Builds one entity without storing it; Handle validates and adds it afterwards.
        /// </summary>
        async Task<DeploymentTarget> CreateDeploymentTarget(
            SpaceId spaceId,
            CreateMultipleDeploymentTargetsCommand.DeploymentTarget command,
            TenantedDeploymentMode tenantedDeploymentParticipation,
            IReadOnlyCollection<string> tenantTags,
            IReadOnlyCollection<string> roles,
            IReadOnlyList<DeploymentEnvironmentBase> environments,
            IReadOnlyList<Tenant> tenants,
            MachinePolicy machinePolicy,
            bool skipInitialHealthCheck,
            CancellationToken cancellationToken)
        {
            // A null or empty name becomes an empty string; otherwise surrounding whitespace is
            // trimmed.
            var name = !string.IsNullOrEmpty(command.Name) ? command.Name.Trim() : string.Empty;
            // An explicit slug is used as given; otherwise the slug is derived within the space
            // from the untrimmed command name, not the trimmed one.
            var slug = command.Slug ?? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<DeploymentTarget>(spaceId), cancellationToken);
            var endpoint = await endpointCreator.Create(command.Endpoint, cancellationToken);

            // The ID is allocated from the store before construction because the constructor
            // requires the machine ID.
            var id = await deploymentTargetDocumentStore.AllocateId(cancellationToken);

            var deploymentTargetEntity = new DeploymentTarget(spaceId, id.ToMachineId(), name, slug, endpoint, command.IsDisabled, tenantedDeploymentParticipation, tenantTags, roles, environments, skipInitialHealthCheck);
            // Tenants are not taken by the constructor and are applied afterwards.
            deploymentTargetEntity.ChangeTenants(tenants);

            deploymentTargetEntity.ChangeMachinePolicy(machinePolicy);
            // Runs on the entity's endpoint after construction, so the related account IDs are
            // filled on the endpoint the entity holds.
            AccountWillBeCopiedToRelatedDocuments(endpointService, deploymentTargetEntity.Endpoint);
            return deploymentTargetEntity;
        }

        /// <summary>
        /// Converts the typed tenant IDs to their string values and loads them in one call through
        /// the all-permissions view.
        /// </summary>
        internal static async Task<IReadOnlyList<Tenant>> GetTenants(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore, ReadOnlyReferenceCollection<TenantId> tenantIds, CancellationToken cancellationToken)
        {
            var tenantIdStrings = tenantIds.Select(t => t.Value).ToList();
            return await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(tenantIdStrings, cancellationToken);
        }

        /// <summary>
        /// With no policy ID, the first policy flagged IsDefault is returned, and a missing default
        /// throws a DomainException. Otherwise the policy is loaded by its ID.
        /// </summary>
        internal static async Task<MachinePolicy> GetMachinePolicyOrDefault(IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore, MachinePolicyId machinePolicyId, CancellationToken cancellationToken)
        {
            if (machinePolicyId == null)
            {
                var machinePolicy = await machinePolicyDocumentStore
                    .AsUserWithAllPermissions()
                    .Query()
                    .Where(p => p.IsDefault)
                    .FirstOrDefaultAsync(cancellationToken);
                if (machinePolicy == null)
                {
                    throw new DomainException(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
                }

                return machinePolicy;
            }

            return await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(machinePolicyId.Value, cancellationToken);
        }

        // Capture AccountId(s) that will be referenced 
        internal static void AccountWillBeCopiedToRelatedDocuments(IEndpointService endpointService, Endpoint targetEndpoint)
        {
            // Only step-package endpoints carry related document IDs; other endpoint types are
            // left unchanged.
            if (targetEndpoint is not StepPackageEndpoint stepPackageEndpoint)
            {
                return;
            }

            // Cleared first so the list holds only IDs found on the current endpoint, and it stays
            // empty when no account IDs are found.
            stepPackageEndpoint.RelatedDocumentIds.Clear();
            //These accounts will be copied to the related documents collection when the endpoint is saved
            if (endpointService.TryGetAccountIds(stepPackageEndpoint, out var accountIds))
            {
                stepPackageEndpoint.RelatedDocumentIds.AddRange(accountIds);
            }
        }

        async Task RaiseApiEvents(IEnumerable<DeploymentTarget> deploymentTargets, CancellationToken cancellationToken)
        {
            // The acting user is taken from the principal of the store's query context, not from
            // the command.
            var query = await deploymentTargetDocumentStore.GetQueryExecutorAsync(cancellationToken);
            var actingUserId = query.QueryContext.Principal.Id.ToUserId();
            // Every created target's ID goes into a single event together with the acting user.
            var deploymentTargetCreatedEvent = new DeploymentTargetsCreatedEvent(deploymentTargets.Select(t => t.Id).ToArray(), actingUserId);
            await mediator.Publish(deploymentTargetCreatedEvent, cancellationToken);
        }
    }
}
