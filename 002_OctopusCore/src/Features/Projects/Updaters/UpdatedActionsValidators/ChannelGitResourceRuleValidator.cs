/*
 * Rejects step changes that would remove a Git dependency that a channel's Git resource rule
 * relies on, and only for projects not persisted in Git. It walks every dependency in every rule
 * on every channel of the project and finds the matching step by slug among the new actions. If
 * that step is still present but no longer has the dependency, it adds a failure named after the
 * original step. Steps absent from the new actions produce no failure here.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Projects.Channels;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

class ChannelGitResourceRuleValidator : IResolvedUpdatedActionsValidator
{
    const string ErrorTemplate = "Git resource in step '{0}' could not be {1} because it is used in a Git resource rule on channel: {2}.";
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

    public ChannelGitResourceRuleValidator(IReadOnlyDocumentStore<Channel, string> channelDocumentStore)
    {
        this.channelDocumentStore = channelDocumentStore;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var result = new List<ValidationFailure>();
        var channels = channelDocumentStore.GetForProject(projectReference.Id);

        // Git-persisted projects get an empty list no matter what the channel rules contain.
        if (projectReference.Project.PersistenceSettings is GitPersistenceSettings)
            return result;

        foreach (var channel in channels)
        {
            foreach (var gitDependency in channel.GitResourceRules.SelectMany(r => r.GitDependencies))
            {
                var newAction = newActions.FirstOrDefault(a => a.Slug == gitDependency.DeploymentActionSlug.Value);

                // The null check means a step deleted outright is skipped; only a surviving step
                // that lost the dependency is reported.
                if (newAction != null && IsGitDependencyBeingRemoved(gitDependency, newAction))
                {
                    // First throws if no original action has the slug. The failure text uses the
                    // original step's name, and the verb is always "deleted" here.
                    var originalAction = originalActions.First(a => a.Slug == gitDependency.DeploymentActionSlug.Value);
                    result.Add(new ValidationFailure("gitDependencies", string.Format(ErrorTemplate, originalAction.Name, "deleted", channel.Name)));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// An empty or null dependency name stands for the primary Git dependency, which is checked
    /// with HasPrimaryGitDependency. Any other name must match a dependency's Name exactly. For
    /// example, a rule naming 'docs' counts as removed when the step only keeps 'app'.
    /// </summary>
    static bool IsGitDependencyBeingRemoved(DeploymentActionGitDependency channelRuleGitDependency, DeploymentAction deploymentAction)
    {
        //Primary git dependency
        return string.IsNullOrEmpty(channelRuleGitDependency.GitDependencyName)
            ? !deploymentAction.GitDependencies.HasPrimaryGitDependency()
            : !deploymentAction.GitDependencies.Any(gd => gd.Name == channelRuleGitDependency.GitDependencyName);
    }
}
