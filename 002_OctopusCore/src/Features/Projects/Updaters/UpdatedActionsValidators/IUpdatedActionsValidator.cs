/*
 * Declares the same signature as IResolvedUpdatedActionsValidator: original and new action lists
 * go in, and a list of ValidationFailure comes out.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators
{
    [SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
    public interface IUpdatedActionsValidator
    {
        List<ValidationFailure> Validate(
            ProjectReference projectReference,
            IReadOnlyList<DeploymentAction> originalActions,
            IReadOnlyList<DeploymentAction> newActions
        );
    }
}
