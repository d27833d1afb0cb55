/*
 * Declares validation of a project's deployment actions before and after an update, returning
 * ValidationFailure entries.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Projects.Updaters;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;
using System.Collections.Generic;

public interface IUpdatedActionsValidator
{
    List<ValidationFailure> Validate(
        ProjectReference projectReference,
        IReadOnlyList<DeploymentAction> originalActions,
        IReadOnlyList<DeploymentAction> newActions
    );
}
