/*
 * Declares a synchronous comparison of a project's original and new deployment actions that
 * returns FluentValidation failures as a list.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

[SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
public interface IResolvedUpdatedActionsValidator
{
    List<ValidationFailure> Validate(
        ProjectReference projectReference,
        IReadOnlyList<DeploymentAction> originalActions,
        IReadOnlyList<DeploymentAction> newActions
    );
}
