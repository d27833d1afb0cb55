/*
 * Checks a process update against the Git resource rules on the project's channels, and reports
 * one failure for each rule whose Git dependency the updated step no longer has. Validate loads
 * the project's channels and returns nothing for projects with Git persistence settings. It then
 * walks every Git dependency named in every channel rule, finds the matching step among the new
 * actions by slug, and asks IsGitDependencyBeingRemoved whether that dependency is gone.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

class ChannelGitResourceRuleValidator : IResolvedUpdatedActionsValidator
{
    private const string ErrorTemplate = "Git resource in step '{0}' could not be {1} because it is used in a Git resource rule on channel: {2}.";

    private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

    public ChannelGitResourceRuleValidator(IReadOnlyDocumentStore<Channel, string> channelDocumentStore)
    {
        this.channelDocumentStore = channelDocumentStore;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var errors = new List<ValidationFailure>();
        // Channels are loaded synchronously before the persistence check, so the store is queried
        // even when the result goes unused.
        var channels = channelDocumentStore.GetForProjectAsync(projectReference.Id, CancellationToken.None).AsSync();

        if (projectReference.Project.PersistenceSettings is GitPersistenceSettings)
            return errors;

        //Go through all channels in the project
        foreach (var channel in channels)
        {
            //Go through the Git resource rules in a channel
            foreach (var gitDependency in channel.GitResourceRules.SelectMany(r => r.GitDependencies))
            {
                // A step deleted outright matches nothing here and is skipped, so only a
                // dependency dropped from a step that still exists produces a failure.
                var eachGitDependencyAction = newActions.FirstOrDefault(a => a.Slug == gitDependency.DeploymentActionSlug.Value);
                if (eachGitDependencyAction is null)
                    continue;

                if (!IsGitDependencyBeingRemoved(gitDependency, eachGitDependencyAction))
                    continue;

                // The step name in the message comes from the original step with the same slug;
                // First throws if the original has no such step.
                var donorPackageAction = originalActions.First(a => a.Slug == gitDependency.DeploymentActionSlug.Value);
                errors.Add(new ValidationFailure("gitDependencies", string.Format(ErrorTemplate, donorPackageAction.Name, "deleted", channel.Name)));
            }
        }

        return errors;
    }

    private static bool IsGitDependencyBeingRemoved(DeploymentActionGitDependency channelRuleGitDependency, DeploymentAction deploymentAction)
    {
        // An empty dependency name means the rule targets the step's primary Git dependency, so
        // removal is judged by whether one still exists.
        if (string.IsNullOrEmpty(channelRuleGitDependency.GitDependencyName))
        {
            return !deploymentAction.GitDependencies.HasPrimaryGitDependency();
        }

        // Names are compared with ordinal, case-sensitive string equality, so renaming "Repo" to
        // "repo" counts as removal.
        return !deploymentAction.GitDependencies.Any(gd => gd.Name == channelRuleGitDependency.GitDependencyName);
    }
}
