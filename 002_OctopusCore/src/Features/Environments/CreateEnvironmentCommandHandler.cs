/*
 * Builds a new static deployment environment from a create command, stores it and returns it
 * mapped to an environment resource. Handle calls CreateEnvironment, which allocates an id, takes
 * or derives a slug, applies sort order and the other settings and, when the extended tag sets
 * toggle is on, validates and attaches tags. Only after all of that is the environment added to
 * the store. When the command gives no usable sort order, one is derived from a count of the
 * existing parent and static environments.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.EnvironmentTags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Environments;

public class CreateEnvironmentCommandHandler : IHandleCommand<CreateEnvironmentCommand, CreateEnvironmentResponse>
{
    private readonly IIdAllocator idAllocator;
    private readonly IDocumentStore<StaticDeploymentEnvironment, string> staticEnvironmentStore;
    /// <summary>
    /// Injected as a writable store but held read-only, because it is only queried, to count
    /// environments in CalculateSortOrder.
    /// </summary>
    private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore;
    private readonly ISlugProvider<StaticDeploymentEnvironment, string> slugProvider;
    private readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
    private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    private readonly ITagAssignmentValidator tagSetTypeValidator;

    public CreateEnvironmentCommandHandler(
        IDocumentStore<StaticDeploymentEnvironment, string> staticEnvironmentStore,
        IDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore,
        ISlugProvider<StaticDeploymentEnvironment, string> slugProvider,
        IIdAllocator idAllocator,
        ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        ITagAssignmentValidator tagSetTypeValidator)
    {
        this.staticEnvironmentStore = staticEnvironmentStore;
        this.baseEnvironmentStore = baseEnvironmentStore;
        this.slugProvider = slugProvider;
        this.idAllocator = idAllocator;
        this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.tagSetTypeValidator = tagSetTypeValidator;
    }
        
    public async Task<CreateEnvironmentResponse> Handle(CreateEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var environment = await CreateEnvironment(command, cancellationToken);
        // Add runs after the environment is fully built, so the stored document already has its
        // slug, sort order, settings and any tags.
        await staticEnvironmentStore.Add(environment, cancellationToken);

        return new CreateEnvironmentResponse(environment.ToEnvironmentResource(canonicalTagNameMapper));
    }

    private async Task<StaticDeploymentEnvironment> CreateEnvironment(CreateEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The allocated id is reused for the environment id and for every environment tag, so it
        // must be obtained before any tags are built.
        var allocatedId = await staticEnvironmentStore.AllocateId(cancellationToken);
        var id = allocatedId;

        string slug;
        // IsNullOrEmpty treats an empty slug the same as a missing one, so both lead to a slug
        // derived from the name and scoped to the command's space.
        if (!string.IsNullOrEmpty(command.Slug))
        {
            slug = command.Slug;
        }
        else
        {
            slug = await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<StaticDeploymentEnvironment>(command.SpaceId), cancellationToken);
        }

        var environment = new StaticDeploymentEnvironment(command.SpaceId, id.ToDeploymentEnvironmentId(), command.Name, slug, command.Description);
        environment.ChangeSortOrder(await CalculateSortOrder(command.SortOrder, cancellationToken));
        environment.ChangeAllowDynamicInfrastructure(command.AllowDynamicInfrastructure);
        environment.ChangeGuidedFailure(command.UseGuidedFailure);
        environment.ChangeExtensionSettings(command.ExtensionSettings);
        
        // The toggle is checked first. When it is off, any tags on the command are dropped
        // silently, and an empty tag array skips validation entirely.
        if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken) && command.EnvironmentTags.Length > 0)
        {
            var validatedTags = tagSetTypeValidator.ValidateAndConvertTagAssignments(
                command.EnvironmentTags.ToList(),
                TagSetScopes.Environment);

            var environmentTags = new List<EnvironmentTag>();
            foreach (var validatedTag in validatedTags)
            {
                // Each validated tag is tied to the newly allocated environment id, not to an id
                // taken from the command.
                environmentTags.Add(new EnvironmentTag(id, validatedTag));
            }

            environment.ChangeTags([.. environmentTags]);
        }

        return environment;
    }

    private async Task<int> CalculateSortOrder(int? sortOrder, CancellationToken cancellationToken)
    {
        // A null, zero or negative value such as -3 falls back to the count, so with 4 parent or
        // static environments already present the new environment gets 4. A positive value such as
        // 2 is returned unchanged.
        if (sortOrder == null || sortOrder <= 0)
        {
            // Only parent and static environments are counted, so environments of other types do
            // not move the default sort order.
            return await baseEnvironmentStore
                .Query()
                .Where(env => env.Type == DeploymentEnvironmentType.Parent || env.Type == DeploymentEnvironmentType.Static)
                .CountAsync(cancellationToken);
        }

        return sortOrder.Value;
    }
}
