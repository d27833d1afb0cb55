using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.FeatureToggles.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Time;
using Octopus.TinyTypes;
using TagCanonicalId = CalvaDor.MessageContracts.Features.TagSets.TagCanonicalId;
using TagCanonicalName = CalvaDor.MessageContracts.Features.TagSets.TagCanonicalName;

namespace Octopus.Core.Features.FeatureToggles
{
    public class ModifyFeatureToggleCommandHandler : IHandleCommand<ModifyFeatureToggleCommand, FeatureToggleResource>
    {
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
        readonly IDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IFreeTextTenantTagValidator freeTextTenantTagValidator;
        readonly ICreateFeatureToggleResourceFromFeatureToggle resourceCreator;
        readonly ICanonicalTagNameMapper tagNameMapper;
        readonly IClock clock;

        public ModifyFeatureToggleCommandHandler(
            IDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IFreeTextTenantTagValidator freeTextTenantTagValidator,
            ICreateFeatureToggleResourceFromFeatureToggle resourceCreator,
            ICanonicalTagNameMapper tagNameMapper,
            IClock clock)
        {
            this.featureDocumentStore = featureDocumentStore;
            this.environmentStore = environmentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.freeTextTenantTagValidator = freeTextTenantTagValidator;
            this.resourceCreator = resourceCreator;
            this.tagNameMapper = tagNameMapper;
            this.clock = clock;
        }

        public async Task<FeatureToggleResource> Handle(ModifyFeatureToggleCommand command, CancellationToken cancellationToken)
        {
            // Prohibit multiple toggle scopes for the same environment
            if (command.Environments
                .GroupBy(x => x.DeploymentEnvironmentId)
                .Any(x => x.Count() > 1))
            {
                throw new DomainException("Cannot have multiple toggle scopes for the same environment");
            }

            // fetch the requested project
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

            // Fetch the existing feature before validating the name & slug
            // This supports renaming the feature
            var feature = await featureDocumentStore.GetAsync(command.Id, cancellationToken);

            // Verify the feature belongs to the requested project
            if (project.Id != feature.ProjectId.Value)
            {
                throw new DomainException($"Feature toggle {command.Id} does not belong to project {command.ProjectId}.");
            }

            // Update the feature with the current and new name & slug
            feature.ChangeName(command.Name);
            // The name and slug are applied before the uniqueness queries, which compare against
            // feature.Name and feature.Slug rather than the raw command values.
            feature.ChangeSlug(command.Slug);
            feature.ChangeDescription(command.Description);
            feature.ChangeDefaultIsEnabled(command.DefaultIsEnabled);

            // validate that the name is currently unique in this project
            // We only check the ID against the unique Name & Slug. The user may be editing any component of the feature at this time, so
            // there is no guarantee that the user is attempting to update the name or slug
            var sameNameExists = await featureDocumentStore.Query()
                .Where(x => x.SpaceId == command.SpaceId
                            && x.ProjectId == command.ProjectId
                            && x.Id != command.Id
                            && x.Name == feature.Name)
                .AnyAsync(cancellationToken);

            // validate that the slug is unique in this project
            var sameSlugExists = await featureDocumentStore.Query()
                .Where(x => x.SpaceId == command.SpaceId
                            && x.ProjectId == command.ProjectId
                            && x.Id != command.Id
                            && x.Slug == feature.Slug)
                .AnyAsync(cancellationToken);

            // Both queries run before either check, so a name clash is reported in preference to a
            // slug clash when both exist.
            if (sameNameExists)
            {
                throw new DomainException($"A feature with the name '{command.Name}' already exists in project {command.ProjectId}");
            }

            if (sameSlugExists)
            {
                throw new DomainException($"The slug derived from '{command.Name}' ({feature.Slug}) already exists in the project {command.ProjectId}");
            }

            // Included and excluded tags of every environment are checked together in one call,
            // before any tag is mapped to an ID.
            await freeTextTenantTagValidator.EnsureNoFreeTextTenantTags(
                command.Environments.SelectMany(e => e.TenantTags.Concat(e.ExcludedTenantTags)).ToArray(),
                cancellationToken);

            // create a new collection capturing the creation dates of existing environments
            var environmentCreationDates = feature.Environments.ToDictionary(e => e.DeploymentEnvironmentId, e => e.Created);

            // use the current time for environments that are new to this feature
            DateTimeOffset PreferOriginalDate(DeploymentEnvironmentId environmentId)
            {
                // A missing key means the environment is new to this toggle, so it gets the
                // current time. Existing environments keep their original creation date across
                // edits.
                return environmentCreationDates.TryGetValue(environmentId, out var date)
                    ? date
                    : clock.GetUtcTime();
            }

            // Snapshot of the environment IDs the toggle had before this edit, taken before
            // RemoveAllEnvironments clears them; the loop below uses it to skip re-validating
            // environments that were already configured.
            var existingEnvironmentIds = environmentCreationDates.Keys.ToList();

            // Tenants are checked before RemoveAllEnvironments, because GetNewTenantIds compares
            // against the environments the toggle currently holds.
            await EnsureAllNewTenantsExist(feature, command.Environments, cancellationToken);

            // Environments are rebuilt from the command on every edit, so an environment left out
            // of the command is dropped from the toggle. Creation dates and existing IDs were
            // captured above because they are lost here.
            feature.RemoveAllEnvironments();

            foreach (var modifyEnvironment in command.Environments)
            {
                // only validate environments that are new to this feature toggle
                if (!existingEnvironmentIds.Contains(modifyEnvironment.DeploymentEnvironmentId))
                {
                    // validate that this environment exists and is a supported type to avoid a 'Document not found' error
                    // and to return a 404 from the underlying route
                    var environment = await environmentStore.GetAsync(modifyEnvironment.DeploymentEnvironmentId.Value, cancellationToken);
                    // Only environments that are neither static nor ephemeral are rejected.
                    // Environments already on the toggle skip this check, even if their type would
                    // now fail it.
                    if (environment is not StaticDeploymentEnvironment and not EphemeralDeploymentEnvironment)
                    {
                        throw new DomainException("Feature toggles can only be configured for static or ephemeral environments");
                    }
                }

                // Tag names are mapped to canonical IDs here, so the stored toggle keeps IDs
                // rather than names.
                feature.ToggleOnForEnvironment(modifyEnvironment.DeploymentEnvironmentId, modifyEnvironment.TenantIds, modifyEnvironment.RolloutPercentage, modifyEnvironment.ExcludedTenantIds, MapTenantTagNamesToIds(modifyEnvironment.TenantTags),
                    MapTenantTagNamesToIds(modifyEnvironment.ExcludedTenantTags), modifyEnvironment.Segments, PreferOriginalDate(modifyEnvironment.DeploymentEnvironmentId));
                // This is set after ToggleOnForEnvironment so it applies to the environment entry
                // just re-created.
                feature.WithMinimumVersionForEnvironment(modifyEnvironment.DeploymentEnvironmentId, modifyEnvironment.MinimumVersion);

                if (modifyEnvironment.IsEnabled)
                {
                    feature.Enable(modifyEnvironment.DeploymentEnvironmentId);
                }
                else
                {
                    feature.Disable(modifyEnvironment.DeploymentEnvironmentId);
                }
            }

            // The change event is raised only after the update succeeds, so a failed save raises
            // no event.
            await featureDocumentStore.Update(feature, cancellationToken);

            feature.DomainEvents.Raise(new FeatureModifiedDomainEvent(feature));

            return resourceCreator.Create(feature);
        }

        /// <summary>
        /// The result is materialised with ToArray, so each tag name is mapped once, at this call.
        /// </summary>
        IEnumerable<TagCanonicalId> MapTenantTagNamesToIds(TagCanonicalName[] tenantTagNames)
        {
            return tenantTagNames.Select(t => tagNameMapper.GetTagIdFromCanonicalTagName(t.Value).ToTagCanonicalId()).ToArray();
        }

        async Task EnsureAllNewTenantsExist(FeatureToggle feature, ModifyFeatureToggleEnvironment[] environments, CancellationToken cancellationToken)
        {
            // ensure tenants that are new to the environment exists
            var newTenantIds = GetNewTenantIds(feature.Environments, environments);

            // get them all at once (assuming they can be all be found)
            if (newTenantIds.Count > 0)
            {
                // No result is used. The fetch is here for the failure it raises when a tenant
                // cannot be found, which stops the save before anything is written.
                await tenantDocumentStore.GetManyAsync(newTenantIds.ToList(), cancellationToken);
            }
        }

        /// <summary>
        /// Returns tenant IDs named in the command that are not already on the same environment in
        /// the same role. Example: an existing environment includes tenant A, and the command
        /// includes A and B and excludes A. The result is {B, A}, because A is new as an exclusion.
        /// Environments new to the toggle contribute every tenant they name.
        /// </summary>
        internal static HashSet<string> GetNewTenantIds(IEnumerable<FeatureToggleEnvironment> existingEnvironments, ModifyFeatureToggleEnvironment[] newEnvironments)
        {
            // make a dictionary from the existing environment tenant IDs for easier lookup
            var existingIncludedTenantLookup = existingEnvironments.ToDictionary(e => e.DeploymentEnvironmentId, e => e.Tenants.Select(t => t.TenantId.Value).ToHashSet());
            // ToDictionary throws on a duplicate environment ID, so this relies on the existing
            // toggle holding each environment once.
            var existingExcludedTenantLookup = existingEnvironments.ToDictionary(e => e.DeploymentEnvironmentId, e => e.ExcludedTenants.Select(t => t.TenantId.Value).ToHashSet());

            var newTenantIds = new HashSet<string>();

            //  filter the new environments to only include tenants that can't be found in the existing ones
            foreach (var environment in newEnvironments)
            {
                // An environment absent from the existing toggle gets an empty set, so all of its
                // tenants count as new.
                var existingIncludedTenantIds = existingIncludedTenantLookup.GetValueOrDefault(environment.DeploymentEnvironmentId) ?? new HashSet<string>();
                var existingExcludedTenantIds = existingExcludedTenantLookup.GetValueOrDefault(environment.DeploymentEnvironmentId) ?? new HashSet<string>();

                foreach (var tenantId in environment.TenantIds)
                {
                    if (!existingIncludedTenantIds.Contains(tenantId.Value))
                    {
                        newTenantIds.Add(tenantId.Value);
                    }
                }

                foreach (var tenantId in environment.ExcludedTenantIds)
                {
                    if (!existingExcludedTenantIds.Contains(tenantId.Value))
                    {
                        newTenantIds.Add(tenantId.Value);
                    }
                }
            }

            return newTenantIds;
        }
    }
}
