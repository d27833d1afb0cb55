/*
 * Edits an existing feature toggle. It rejects commands that scope one environment twice, loads
 * the toggle, applies the new name, slug, description and default state, and checks that no other
 * toggle in the same space and project already uses that name or slug. It then rebuilds every
 * environment scope from the command, saves the toggle, raises a modified event and maps the saved
 * state into the response. Validation failures are thrown as DomainException.
 */
using System.Linq;
using System.Linq.Expressions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Model.Toggles.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Features.Toggles;

public class ModifyFeatureToggleCommandHandler : IHandleCommand<ModifyFeatureToggleCommand, ModifyFeatureToggleResponse>
{
    readonly IDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore;

    public ModifyFeatureToggleCommandHandler(IDocumentStore<FeatureToggle, FeatureToggleId> featureDocumentStore)
    {
        this.featureDocumentStore = featureDocumentStore;
    }

    public async Task<ModifyFeatureToggleResponse> Handle(ModifyFeatureToggleCommand command,
        CancellationToken cancellationToken)
    {
        // Grouping by environment id catches repeats before anything is loaded: two entries for
        // the same environment form a group with a count of 2, and the command fails.
        if (command.Environments.GroupBy(x => x.DeploymentEnvironmentId)
            .Any(x => x.Count() > 1))
        {
            throw new DomainException("Cannot have multiple toggle scopes for the same environment");
        }

        var feature = await featureDocumentStore.GetAsync(command.Id, cancellationToken);

        // The changes are applied before the duplicate checks because the queries compare against
        // feature.Name and feature.Slug, the values the domain methods produce, which the slug
        // error message reports separately from command.Name.
        feature.ChangeName(command.Name);
        feature.ChangeSlug(command.Slug);
        feature.ChangeDescription(command.Description);
        feature.ChangeDefaultIsEnabled(command.DefaultIsEnabled);

        // Both queries exclude command.Id so the toggle does not clash with its own stored record.
        // They are scoped by the command's SpaceId and ProjectId.
        var isDuplicateName = await featureDocumentStore.Query()
            .Where(x => x.SpaceId == command.SpaceId &&
                        x.ProjectId == command.ProjectId &&
                        x.Id != command.Id &&
                        x.Name == feature.Name)
            .AnyAsync(cancellationToken);

        var isDuplicateSlug = await featureDocumentStore.Query()
            .Where(x => x.SpaceId == command.SpaceId &&
                        x.ProjectId == command.ProjectId &&
                        x.Id != command.Id &&
                        x.Slug == feature.Slug)
            .AnyAsync(cancellationToken);

        // The name is checked before the slug, so when both clash only the name error is reported.
        if (isDuplicateName)
        {
            throw new DomainException(
                $"A feature with the name '{command.Name}' already exists in project {command.ProjectId}");
        }

        if (isDuplicateSlug)
        {
            throw new DomainException(
                $"The slug derived from '{command.Name}' ({feature.Slug}) already exists in the project {command.ProjectId}");
        }

        // Existing scopes are cleared and rebuilt, so any environment missing from the command
        // loses its scope.
        feature.RemoveAllEnvironments();

        foreach (var environment in command.Environments)
        {
            switch (environment.ToggleStrategy.ToToggleStrategy())
            {
                case ToggleStrategy.EntireEnvironment:
                    feature.ToggleOnForEntireEnvironment(environment.DeploymentEnvironmentId,
                        environment.ExcludedTenantIds);
                    break;
                case ToggleStrategy.Targeted:
                    // A targeted scope needs at least one of a rollout percentage, tenant ids or
                    // segments. Excluded tenants alone do not satisfy this check.
                    if (environment.RolloutPercentage == null && environment.TenantIds.Length == 0 &&
                        environment.Segments.Length == 0)
                    {
                        throw new DomainException(
                            $"Rollout percentage, tenant ids, or segments must be provided for targeted toggle strategy");
                    }

                    feature.ToggleOnForTargets(environment.DeploymentEnvironmentId,
                        environment.TenantIds,
                        environment.RolloutPercentage,
                        environment.ExcludedTenantIds,
                        environment.Segments);
                    break;
            }

            // The minimum version and enabled state are set for every environment in the command,
            // after its scope has been rebuilt.
            feature.WithMinimumVersionForEnvironment(environment.DeploymentEnvironmentId,
                environment.MinimumVersion);

            if (environment.IsEnabled)
            {
                feature.Enable(environment.DeploymentEnvironmentId);
            }
            else
            {
                feature.Disable(environment.DeploymentEnvironmentId);
            }
        }

        await featureDocumentStore.Update(feature, cancellationToken);

        // The event is raised only after Update has completed, so a save that throws raises no
        // event.
        feature.DomainEvents.Raise(new FeatureModifiedDomainEvent(feature));

        // The response is built from the toggle's state after the edits. Enum values are converted
        // to strings for the contract wrapper types, and Description is set through the
        // initializer.
        return new ModifyFeatureToggleResponse(feature.Id,
            feature.SpaceId,
            feature.ProjectId,
            feature.Name,
            feature.Slug,
            feature.Environments.Select(x => new FeatureToggleEnvironmentResource(
                x.FeatureToggleId,
                x.DeploymentEnvironmentId,
                x.IsEnabled,
                new ToggleStrategyValue(x.ToggleStrategy.ToString()),
                new TenantTargetingStrategyValue(x.TenantTargetingStrategy.ToString()),
                x.RolloutPercentage,
                x.MinimumVersion,
                x.Tenants.Select(t => t.TenantId).ToArray(),
                x.ExcludedTenants.Select(t => t.TenantId).ToArray(),
                x.Segments.Select(s => new KeyValuePair<string, string>(s.Key, s.Value)).ToArray()
            )).ToArray()) {Description = feature.Description};
    }
}
