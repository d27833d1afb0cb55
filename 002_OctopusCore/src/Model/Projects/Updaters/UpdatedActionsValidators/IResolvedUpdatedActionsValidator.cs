/*
 * Declares a check comparing a project's original and new deployment actions, returning
 * FluentValidation failures as a list.
 */
using FluentValidation.Results;
using Octopus.Core.Model.Projects.Updaters;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;
using System.Collections.Generic;

public interface IResolvedUpdatedActionsValidator
{
    List<ValidationFailure> Validate(
        ProjectReference projectReference,
        IReadOnlyList<DeploymentAction> originalActions,
        IReadOnlyList<DeploymentAction> newActions
    );
}
