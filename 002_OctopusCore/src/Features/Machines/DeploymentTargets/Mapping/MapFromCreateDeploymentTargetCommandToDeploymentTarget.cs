/*
 * Builds a new deployment target model from a create command. The command's name, slug, endpoint,
 * tenant tags, roles and environments go into the constructor. Target tags are then derived from
 * the roles and optionally validated. Tenants and a machine policy are attached, and step package
 * endpoints get their related account ids refreshed. Each step after construction mutates the same
 * target instance, so the constructor must run first.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.TagSets;
using CommonValidationMessages = Octopus.Shared.Util.CommonValidationMessages;

namespace Octopus.Core.Features.Machines.DeploymentTargets.Mapping
{
    public class MapFromCreateDeploymentTargetCommandToDeploymentTarget
    {
        private readonly ICreateEndpointFromEndpointResource endpointCreator;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
        private readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IEndpointService endpointService;
        private readonly ISlugProvider<DeploymentTarget, string> slugProvider;
        private readonly bool dontNormalizeRoles;
        private readonly ITargetTagMapper targetTagMapper;
        private readonly ITagAssignmentValidator tagAssignmentValidator;
        private readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public MapFromCreateDeploymentTargetCommandToDeploymentTarget(
            ICreateEndpointFromEndpointResource endpointCreator,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
            IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IEndpointService endpointService,
            ISlugProvider<DeploymentTarget, string> slugProvider,
            DontNormalizeRolesHackFeatureToggle dontNormalizeRolesHackFeatureToggle,
            ITargetTagMapper targetTagMapper,
            ITagAssignmentValidator tagAssignmentValidator,
            TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.endpointCreator = endpointCreator;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.endpointService = endpointService;
            this.slugProvider = slugProvider;
            // The toggle is read once, so this mapper keeps that value for its whole lifetime.
            this.dontNormalizeRoles = dontNormalizeRolesHackFeatureToggle.IsEnabled;
            this.targetTagMapper = targetTagMapper;
            this.tagAssignmentValidator = tagAssignmentValidator;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        /// <summary>
        /// Returns null only for a null command. Otherwise every lookup and validation below runs
        /// before the target is returned.
        /// </summary>
        public async Task<DeploymentTarget?> Map(CreateDeploymentTargetCommand? source, MachineId deploymentTargetId, CancellationToken cancellationToken)
        {
            if (source == null)
            {
                Octopus.Core.ShouldNeverHappen.ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({GetType()}) #FixOurNullability.");
                return null;
            }

            // A null or empty name becomes an empty string, and surrounding whitespace is trimmed,
            // so "  web01 " becomes "web01".
            var name = !string.IsNullOrEmpty(source.Name) ? source.Name.Trim() : string.Empty;
            // Only a null slug triggers derivation, so an explicit empty slug is kept. Derivation
            // uses the untrimmed command name, not the trimmed one above.
            var slug = source.Slug ?? await slugProvider.DeriveSlugFromName(source.Name, SlugScoping.ForSpace<DeploymentTarget>(source.SpaceId), cancellationToken);

            var endpoint = await endpointCreator.Create(source.Endpoint, cancellationToken);

            // The Select is lazy. The canonical name mapping runs whenever the constructor or
            // target enumerates the sequence.
            var tenantTags = source.TenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName);
            // With the toggle on, roles pass through exactly as supplied. Otherwise they are
            // normalised against existing deployment targets.
            var roles = dontNormalizeRoles ? source.Roles : await DeploymentTargetTagHelper.NormalizeRoles(deploymentTargetDocumentStore, source.Roles, cancellationToken);

            var environmentIds = source.EnvironmentIds.Select(e=>e.Value).ToList();
            // Environments are loaded through the all-permissions view of the store, using their
            // string ids.
            var environments = await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(environmentIds, cancellationToken);

            var target = new DeploymentTarget(source.SpaceId, deploymentTargetId, name, slug, endpoint,
                source.IsDisabled, source.TenantedDeploymentParticipation, tenantTags, roles, environments, source.SkipInitialHealthCheck);

            // Tags are derived from the same roles passed to the constructor, so with the toggle
            // on they come from the raw roles.
            var tags = await targetTagMapper.MapRolesToTargetTags(target, roles, cancellationToken);
            // Validation runs only when the tag-set toggle is on and at least one tag was mapped.
            // It works on canonical id-or-name strings in target scope.
            if (targetTagSetsFeatureToggle.IsEnabled && tags.Any())
            {
                var tagIdOrNames = tags.Select(t => t.TagId.ToTagCanonicalIdOrName()).ToList();
                tagAssignmentValidator.ValidateAndConvertTagAssignments(tagIdOrNames, TagSetScopes.Target);
            }

            target.ChangeTags(tags);

            await SetTenants(source, target, cancellationToken);
            await SetMachinePolicy(source, target, cancellationToken);

            EnrichModel(source, target);

            return target;
        }

        /// <summary>
        /// Loads the listed tenants through the all-permissions store view and attaches them to the
        /// target.
        /// </summary>
        private async Task SetTenants(CreateDeploymentTargetCommand source, DeploymentTarget target, CancellationToken cancellationToken)
        {
            // An empty tenant id list returns early, so the target keeps the tenants it was built
            // with.
            if (!source.TenantIds.Any())
                return;

            var tenantIds = source.TenantIds.Select(e => e.Value).ToList();
            var tenants = await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(tenantIds, cancellationToken);
            target.ChangeTenants(tenants);
        }

        /// <summary>
        /// Handles three cases. A communication style that cannot have a policy and no policy id
        /// returns without change. An explicit id loads and attaches that policy, whatever the
        /// style. Otherwise the store's default policy is attached.
        /// </summary>
        private async Task SetMachinePolicy(CreateDeploymentTargetCommand source, DeploymentTarget target, CancellationToken cancellationToken)
        {
            // A null endpoint passes a null communication style to the policy check.
            if (!MachinePolicy.CanHaveAMachinePolicy(source.Endpoint?.CommunicationStyle) && string.IsNullOrWhiteSpace(source.MachinePolicyId)) return;
            if (!string.IsNullOrWhiteSpace(source.MachinePolicyId))
            {
                // The null-forgiving operator is backed by the whitespace check just above.
                var defaultPolicy = await machinePolicyDocumentStore.AsUserWithAllPermissions().GetAsync(source.MachinePolicyId!, cancellationToken);
                target.ChangeMachinePolicy(defaultPolicy);
            }
            else
            {
                // The machine policy isn't required and wasn't provided, default to "default machine policy".
                var defaultPolicy = await machinePolicyDocumentStore.AsUserWithAllPermissions().Query()
                    .Where(x=>x.IsDefault)
                    .FirstOrDefaultAsync(cancellationToken);
                // Creation fails with a domain error when the machine needs a policy, none was
                // named and no policy is marked default.
                if (defaultPolicy == null)
                {
                    throw new DomainException(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
                }

                target.ChangeMachinePolicy(defaultPolicy);
            }
        }

        private void EnrichModel(CreateDeploymentTargetCommand source, DeploymentTarget target)
        {
            // Related document Ids are Resources and Account Ids that need to be part of the
            // filtered list of documents that are peeled out to be database Backed up.   
            AccountWillBeCopiedToRelatedDocuments(target.Endpoint);
        }

        /// <summary>
        /// Only step package endpoints are touched. Every other endpoint type passes through
        /// unchanged.
        /// </summary>
        private void AccountWillBeCopiedToRelatedDocuments(CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint targetEndpoint)
        {
            switch (targetEndpoint)
            {
                case StepPackageEndpoint stepPackageEndpoint:
                    // Clearing first leaves the list holding exactly the current account ids. If
                    // no ids are found, it ends up empty.
                    stepPackageEndpoint.RelatedDocumentIds.Clear();
                    if (endpointService.TryGetAccountIds(stepPackageEndpoint, out var accountIds))
                    {
                        stepPackageEndpoint.RelatedDocumentIds.AddRange(accountIds);
                    }

                    break;
            }
        }
    }
}
