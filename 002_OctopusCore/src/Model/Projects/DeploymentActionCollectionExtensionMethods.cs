/*
 * Lookup and filter helpers over a sequence of deployment actions. GetByIdOrName and
 * TryGetByIdOrName both build on GetOrNullByIdOrName, so all three match in the same way. The list
 * helpers copy their matches into arrays, so later changes to the source sequence do not affect
 * the result.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects;

public static class DeploymentActionCollectionExtensionMethods
{
    /// <summary>
    /// Throws EntityNotFoundException tagged with the DeploymentAction entity type when no action
    /// matches, so callers never receive null.
    /// </summary>
    public static DeploymentAction GetByIdOrName(this IEnumerable<DeploymentAction> actions, DeploymentActionIdOrName deploymentAction)
    {
        var action = actions.GetOrNullByIdOrName(deploymentAction);
        if (action == null)
            throw new Exceptions.EntityNotFoundException($"The resource '{deploymentAction}' was not found.").WithEntityType<DeploymentAction>();

        return action;
    }

    /// <summary>
    /// Returns the first action, in enumeration order, that IsMatch accepts for the given id or
    /// name, or null when none does.
    /// </summary>
    public static DeploymentAction GetOrNullByIdOrName(this IEnumerable<DeploymentAction> actions, DeploymentActionIdOrName deploymentAction) =>
        actions.FirstOrDefault(a => a.IsMatch(deploymentAction));

    /// <summary>
    /// Returns false and sets the out value to null when nothing matches.
    /// </summary>
    public static bool TryGetByIdOrName(this IEnumerable<DeploymentAction> actions, DeploymentActionIdOrName deploymentActionId, out DeploymentAction? deploymentAction)
    {
        deploymentAction = actions.GetOrNullByIdOrName(deploymentActionId);
        return deploymentAction != null;
    }

    /// <summary>
    /// Find actions that have external git resources
    /// </summary>
    public static IReadOnlyList<DeploymentAction> GetActionsWithExternalGitRepositoryDependency(this IEnumerable<DeploymentAction> actions) =>
        actions.Where(action => action.IsExternalRepositoryGitResourceAction() && action.GitDependencies.Count > 0).ToArray();

    public static IReadOnlyList<DeploymentAction> GetActionsWithProjectGitRepositoryDependency(this IEnumerable<DeploymentAction> actions) =>
        actions.Where(action => action.IsProjectRepositoryGitResourceAction()).ToArray();

    public static IReadOnlyList<DeploymentAction> GetActionsFromStepPackages(this IEnumerable<DeploymentAction> actions) =>
        actions.Where(action => action.IsFromStepPackage()).ToArray();

    /// <summary>
    /// Selects actions only by whether their properties use the project repository for Helm values,
    /// as decided by HelmTemplateValuesSourceParser.
    /// </summary>
    public static IReadOnlyList<DeploymentAction> GetEnabledActionsWithProjectGitRepositoryHelmValues(this IEnumerable<DeploymentAction> actions) =>
        actions.Where(action => action.IsHelmValuesProjectRepositoryAction()).ToArray();
}
