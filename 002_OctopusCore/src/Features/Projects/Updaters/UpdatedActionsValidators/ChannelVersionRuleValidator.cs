/*
 * Blocks removal of a package that a channel version rule depends on, for projects not persisted
 * in Git. Each channel rule lists packages by deployment action id-or-name and package reference
 * id. For each one, the validator looks up the action among the new actions and tests whether the
 * package is still there. On removal it reports the package id taken from the matching original
 * action. Steps missing from the new actions are not reported by this check.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

class ChannelVersionRuleValidator : IResolvedUpdatedActionsValidator
{
    const string ErrorTemplate = "'{0}' could not be {1} because it is used in a version rule on channel: {2}.";
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

    public ChannelVersionRuleValidator(IReadOnlyDocumentStore<Channel, string> channelDocumentStore)
    {
        this.channelDocumentStore = channelDocumentStore;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var result = new List<ValidationFailure>();
        var channels = channelDocumentStore.GetForProject(projectReference.Id);

        if (projectReference.Project.PersistenceSettings is GitPersistenceSettings)
            return result;

        foreach (var channel in channels)
        {
            foreach (var channelRulePackage in channel.Rules.SelectMany(r => r.DeploymentActionPackages))
            {
                // The lookup is by id or name. A null result skips the rule, so deleting the whole
                // step is not flagged here.
                var newDonorPackageAction = newActions.GetOrNullByIdOrName(channelRulePackage.DeploymentActionId);
                if (newDonorPackageAction != null && IsPackageBeingRemoved(channelRulePackage, newDonorPackageAction))
                {
                    //package isn't on the updated action, it's no longer available
                    var originalAction = newDonorPackageAction == null
                        ? originalActions.GetByIdOrName(channelRulePackage.DeploymentActionId)
                        : originalActions.FirstOrDefault(a => a.IsMatch(newDonorPackageAction.Id.ToDeploymentActionIdOrName()))
                          ?? originalActions.GetOrNullByIdOrName(channelRulePackage.DeploymentActionId);
                    // The original action is matched first through the new action's Id, then by
                    // the rule's id-or-name. When neither finds one, the rule is skipped without a
                    // failure.
                    if (originalAction == null)
                        continue;
                    // The package id in the message comes from the original action, because the
                    // updated action no longer holds that reference.
                    var originalPackage = originalAction.Packages.GetByIdOrName(channelRulePackage.PackageReferenceId);
                    result.Add(new ValidationFailure("packages", string.Format(ErrorTemplate, originalPackage.PackageId, "deleted", channel.Name)));
                }
            }
        }

        return result;
    }
    
    /// <summary>
    /// A null PackageReferenceId refers to the action's primary package, so removal means
    /// HasPrimaryPackage is false. Otherwise, removal means that looking the reference up by id or
    /// name returns an IFailureResult.
    /// </summary>
    static bool IsPackageBeingRemoved(DeploymentActionPackage channelRulePackage, DeploymentAction deploymentAction)
    {
        return channelRulePackage.PackageReferenceId == null
            ? !deploymentAction.Packages.HasPrimaryPackage
            : deploymentAction.Packages.TryGetByIdOrName(channelRulePackage.PackageReferenceId.Value) is IFailureResult;
    }
}
