/*
 * Rejects an update that adds steps of a deprecated type, checking the "Octopus.AzureCloudService"
 * action type against its deprecation. Validate keeps only the new actions whose ids are absent
 * from the original actions and passes them to CheckForDeprecations, which adds one "steps"
 * failure carrying the deprecation's message.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

internal class CreateDeprecatedActionsValidator : IUpdatedActionsValidator
{
    private readonly IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation;

    public CreateDeprecatedActionsValidator(IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation)
        {
            this.azureCloudServiceDeprecation = azureCloudServiceDeprecation;
        }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var errors = new List<ValidationFailure>();
        // A hash set makes each membership test constant time; steps that existed before the
        // update are never checked, even when deprecated.
        var originalActionIds = originalActions.Select(action => action.Id).ToHashSet();

        // Exclude the original actions as we are not interested in them at this stage
        var createdActions =
            newActions.Where(action => !originalActionIds.Contains(action.Id)).ToArray();

        // We only check for actions which HAVE BEEN CREATED, not actions which are already there.

        CheckForDeprecations(createdActions, errors);

        return errors;
    }

    private void CheckForDeprecations(DeploymentAction[] actions, List<ValidationFailure> errors)
    {
        // Any() adds at most one failure, however many such steps were added, and none while the
        // deprecation reports itself as not deprecated.
        if (actions.Any(x => x.ActionType == "Octopus.AzureCloudService" && azureCloudServiceDeprecation.IsDeprecated))
        {
            errors.Add(new ValidationFailure("steps", azureCloudServiceDeprecation.Message));
        }
    }
}
