/*
 * Applies a modify command to an existing static deployment environment. The handler loads the
 * environment, overwrites its settings from the command in place, stores the update and returns
 * the mapped resource. The slug comes from the command when one is given; otherwise the slug
 * provider supplies one scoped to the command's space. Tags are replaced only while the extended
 * tag sets toggle is on. In that case the command's tag assignments are first validated and
 * converted to canonical ids for the Environment scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.CalvaDorNodes;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Features.Variables;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.EnvironmentTags;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Environments;

public class ModifyEnvironmentCommandHandler : IHandleCommand<ModifyEnvironmentCommand, ModifyEnvironmentResponse>
{
    readonly IDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> modelDocumentStore;
    readonly ISlugProvider<Model.Environments.StaticDeploymentEnvironment, string> slugProvider;
    readonly IIdAllocator idAllocator;
    readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    readonly ITagAssignmentValidator tagSetTypeValidator;

    public ModifyEnvironmentCommandHandler(
        IDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> modelDocumentStore,
        ISlugProvider<Model.Environments.StaticDeploymentEnvironment, string> slugProvider,
        IIdAllocator idAllocator,
        ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        ITagAssignmentValidator tagSetTypeValidator)
    {
        this.modelDocumentStore = modelDocumentStore;
        this.slugProvider = slugProvider;
        this.idAllocator = idAllocator;
        this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.tagSetTypeValidator = tagSetTypeValidator;
    }

    public async Task<ModifyEnvironmentResponse> Handle(ModifyEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var existingModel = await modelDocumentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);

        // Mapping mutates existingModel itself, so it must finish before Update or the stored
        // document would miss the command's values.
        await MapCommandToStaticDeploymentEnvironment(command, existingModel, cancellationToken);

        await modelDocumentStore.Update(existingModel, cancellationToken);

        // The response is built from the same instance that was just updated, with tag names
        // resolved through the canonical tag name mapper.
        return new ModifyEnvironmentResponse(existingModel.ToEnvironmentResource(canonicalTagNameMapper));
    }

    async Task MapCommandToStaticDeploymentEnvironment(ModifyEnvironmentCommand command, Model.Environments.StaticDeploymentEnvironment target, CancellationToken cancellationToken)
    {
        // No null checks are made on these values; whatever the command carries is passed straight
        // to each Change method.
        target.ChangeAllowDynamicInfrastructure(command.AllowDynamicInfrastructure);
        target.ChangeDescription(command.Description);
        target.ChangeExtensionSettings(command.ExtensionSettings);
        target.ChangeName(command.Name);
        target.ChangeSortOrder(command.SortOrder);
        target.ChangeGuidedFailure(command.UseGuidedFailure);
        // A null or empty slug falls back to the provider. For example, Slug "" asks the provider
        // for the environment's existing slug or a new one unique within the space.
        target.ChangeSlug(
            !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.GetExistingOrNewSlug(target, SlugScoping.ForSpace<Model.Environments.StaticDeploymentEnvironment>(command.SpaceId), cancellationToken));

        // With the toggle off, command.EnvironmentTags is ignored and the stored tags stay as they
        // are.
        if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken))
        {
            var environmentTagCanonicalIds = tagSetTypeValidator.ValidateAndConvertTagAssignments(command.EnvironmentTags.ToList(), CalvaDor.MessageContracts.Features.TagSets.TagSetScopes.Environment);
            var allTags = new List<EnvironmentTag>();
            foreach (var tagId in environmentTagCanonicalIds)
            {
                // Each canonical id becomes one tag linking this environment to that tag; for
                // example, two ids give two EnvironmentTag entries.
                allTags.Add(new EnvironmentTag(command.EnvironmentId.Value, tagId));
            }

            // The whole tag set is replaced, so an empty assignment list leaves the environment
            // with an empty tag array.
            target.ChangeTags(allTags.ToArray());
        }
    }
}
