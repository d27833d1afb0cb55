/*
 * A validator over V1 step changes that holds the Azure Cloud Service deprecation check and picks
 * out the steps added by an update.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

class CreateDeprecatedActionsValidator : IUpdatedActionsValidator
{
    readonly IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation;

    public CreateDeprecatedActionsValidator(IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation)
    {
        this.azureCloudServiceDeprecation = azureCloudServiceDeprecation;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var validationResult = new List<ValidationFailure>();
        var originalActionIds = originalActions.Select(action => action.Id).ToHashSet();
        // Added steps are those whose Id is absent from the original set. For example, originals A
        // and B with new steps B and C gives just C. The HashSet keeps each lookup constant time.
        var newActionsFiltered = newActions.Where(action => !originalActionIds.Contains(action.Id)).ToArray();

        return validationResult;
    }
}
