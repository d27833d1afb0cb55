/*
 * Reports one failure for each channel version rule whose package reference the updated step no
 * longer holds. Validate loads the project's channels and skips projects with Git persistence
 * settings. For each deployment action package in each rule, it finds the step among the new
 * actions by id or name and tests it with IsPackageBeingRemoved. It then resolves the matching
 * original step to read the package id shown in the message.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

class ChannelVersionRuleValidator : IResolvedUpdatedActionsValidator
{
    private const string ErrorTemplate = "'{0}' could not be {1} because it is used in a version rule on channel: {2}.";

    private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

    public ChannelVersionRuleValidator(IReadOnlyDocumentStore<Channel, string> channelDocumentStore)
    {
        this.channelDocumentStore = channelDocumentStore;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var errors = new List<ValidationFailure>();
        var channels = channelDocumentStore.GetForProjectAsync(projectReference.Id, CancellationToken.None).AsSync();

        if (projectReference.Project.PersistenceSettings is GitPersistenceSettings)
            return errors;

        //Go through all channels in the project
        foreach (var channel in channels)
        {
            //Go through the version rules in a channel
            foreach (var donorPackage in channel.Rules.SelectMany(r => r.DeploymentActionPackages))
            {
                // A step deleted outright is skipped, so only a package dropped from a surviving
                // step produces a failure.
                var newDonorPackageAction = newActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);
                if (newDonorPackageAction is null)
                    continue;

                if (!IsPackageBeingRemoved(donorPackage, newDonorPackageAction))
                    continue;

                // The original step is matched first by the new step's id, so a renamed step pairs
                // with itself, and only then by the rule's id or name.
                var donorPackageAction = newDonorPackageAction is null 
                    ? originalActions.GetByIdOrName(donorPackage.DeploymentActionId) 
                    : originalActions.FirstOrDefault(a => a.IsMatch(newDonorPackageAction.Id.ToDeploymentActionIdOrName()))
                      ?? originalActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);
                // No matching original step means nothing existing was changed, so no failure is
                // raised.
                if (donorPackageAction is null)
                    continue;
                // The package id is read from the original step because the new step no longer
                // holds the reference.
                var packageReference = donorPackageAction.Packages.GetByIdOrName(donorPackage.PackageReferenceId);
                errors.Add(new ValidationFailure("packages", string.Format(ErrorTemplate, packageReference.PackageId, "deleted", channel.Name)));
            }
        }

        return errors;
    }

    private static bool IsPackageBeingRemoved(DeploymentActionPackage channelRulePackage, DeploymentAction deploymentAction)
    {
        // A rule with no package reference id targets the step's primary package, so only losing
        // the primary package counts as removal.
        if (channelRulePackage.PackageReferenceId is null)
        {
            return !deploymentAction.Packages.HasPrimaryPackage;
        }

        // A named reference counts as removed when its lookup on the new step returns a failure
        // result.
        return deploymentAction.Packages.TryGetByIdOrName(channelRulePackage.PackageReferenceId.Value) is Octopus.Data.IFailureResult;
    }
}
