/*
 * Creates a feature toggle for a project from a command and returns it as a resource. Handle runs
 * its checks in order: the per-project count limit, then name and slug uniqueness within the space
 * and project, then the tenant tag and tenant checks. Only after those checks does it apply each
 * environment's settings to the new toggle. The toggle is added to the store only after every
 * environment has been applied, so a DomainException thrown along the way stops the call before
 * anything is added. Tenant tag names from the command are converted to canonical ids through the
 * tag name mapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;

namespace Octopus.Core.Features.FeatureToggles
{
    public class CreateFeatureToggleCommandHandler(
        IIdAllocator idAllocator,
        IDocumentStore<FeatureToggle, FeatureToggleId> featureToggleDocumentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IFreeTextTenantTagValidator freeTextTenantTagValidator,
        ICreateFeatureToggleResourceFromFeatureToggle resourceCreator,
        ICanonicalTagNameMapper tagNameMapper,
        IClock clock) : IHandleCommand<CreateFeatureToggleCommand, FeatureToggleResource>
    {
        public async Task<FeatureToggleResource> Handle(CreateFeatureToggleCommand command,
            CancellationToken cancellationToken)
        {
            // The limit is checked before an id is allocated, so a project that is already full
            // does not use up an id.
            await EnsureWillNotExceedMaximumNumberOfFeatureToggles(command.ProjectId, cancellationToken);

            var featureToggleId = await idAllocator.AllocateIdAsync<FeatureToggle, FeatureToggleId>(cancellationToken);
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            var featureToggle = FeatureToggle.Create(featureToggleId, command.SpaceId, project!, command.Name,
                command.Description, clock.GetUtcTime());

            // Ensure it doesn't already exist
            var nameExists = await featureToggleDocumentStore.Query()
                    .Where(x => x.SpaceId == command.SpaceId && x.ProjectId == command.ProjectId && x.Name == featureToggle.Name).AnyAsync(cancellationToken);

            // Both queries run before either result is checked, so when the name and the slug both
            // clash, the name error is the one reported.
            var slugExists = await featureToggleDocumentStore.Query()
                    .Where(x => x.SpaceId == command.SpaceId && x.ProjectId == command.ProjectId && x.Slug == featureToggle.Slug).AnyAsync(cancellationToken);

            if (nameExists)
                throw new DomainException(
                    $"A feature toggle with the name '{command.Name}' already exists in project {command.ProjectId}");

            if (slugExists)
                throw new DomainException(
                    $"The slug derived from '{command.Name}' ({featureToggle.Slug}) already exists in the project {command.ProjectId}");

            // Tags from the included and excluded lists are checked together as one flattened
            // array.
            await freeTextTenantTagValidator.EnsureNoFreeTextTenantTags(
                command.Environments.SelectMany(e =>
                    e.TenantTags.Concat(e.ExcludedTenantTags)).ToArray(),
                cancellationToken);
            await EnsureAllTenantsExist(command.Environments, cancellationToken);

            foreach (var e in command.Environments)
            {
                var env = await environmentStore.GetAsync(e.DeploymentEnvironmentId.Value, cancellationToken);
                // A missing environment also fails this pattern, because null matches neither
                // type, so it raises the same DomainException.
                if (env is not (StaticDeploymentEnvironment or EphemeralDeploymentEnvironment))
                    throw new DomainException(
                        $"Feature toggles can only be configured for static or ephemeral environments");

                featureToggle.ToggleOnForEnvironment(e.DeploymentEnvironmentId, e.TenantIds, e.RolloutPercentage,
                    e.ExcludedTenantIds, MapTenantTagNamesToIds(e.TenantTags), MapTenantTagNamesToIds(e.ExcludedTenantTags), e.Segments, clock.GetUtcTime());
                featureToggle.WithMinimumVersionForEnvironment(env.Id.ToDeploymentEnvironmentId(), e.MinimumVersion);

                // Each environment's enabled or disabled state is set after its rollout and
                // minimum-version settings.
                if (e.IsEnabled)
                    featureToggle.Enable(env.Id.ToDeploymentEnvironmentId());
                else
                    featureToggle.Disable(env.Id.ToDeploymentEnvironmentId());
            }

            await featureToggleDocumentStore.Add(featureToggle, cancellationToken);
            return resourceCreator.Create(featureToggle);
        }

        async Task EnsureAllTenantsExist(CreateFeatureToggleEnvironment[] environments, CancellationToken cancellationToken)
        {
            // Ids come from both the included and the excluded tenant lists, and each id appears
            // only once after Distinct.
            var tenantIds = environments.SelectMany(e => e.TenantIds.Concat(e.ExcludedTenantIds))
                .Select(t => t.Value).Distinct().ToList();
            // With no tenant ids, the store is not called at all. The result of the fetch is
            // discarded.
            if (tenantIds.Count > 0) await tenantDocumentStore.GetManyAsync(tenantIds, cancellationToken);
        }

        async Task EnsureWillNotExceedMaximumNumberOfFeatureToggles(ProjectId projectId, CancellationToken cancellationToken)
        {
            var count = await featureToggleDocumentStore.Query()
                .Where(x => x.ProjectId == projectId)
                .CountAsync(cancellationToken);
            // The check uses >=, so with 999 toggles the create succeeds and makes the 1000th, and
            // with 1000 it is rejected.
            if (count >= 1000)
            {
                throw new DomainException($"Cannot create more than {1000} feature toggles in a project");
            }
        }

        /// <summary>
        /// The result is materialised with ToArray, so each name is mapped once, when this method
        /// is called.
        /// </summary>
        IEnumerable<TagCanonicalId> MapTenantTagNamesToIds(TagCanonicalName[] tenantTagNames)
            => tenantTagNames.Select(t => tagNameMapper.GetTagIdFromCanonicalTagName(t.Value).ToTagCanonicalId()).ToArray();
    }
}
