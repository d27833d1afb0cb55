/*
 * Checks edited deployment steps and their actions for names that gained square brackets. Each new
 * step or action is matched to an original by Id. An unchanged name passes even if it holds
 * brackets, while a renamed or new one fails if it contains '[' or ']'. Step failures come before
 * action failures.
 */
using Octopus.Data.Model;
using FluentValidation.Results;
using Octopus.Data;
using System.Text.RegularExpressions;

namespace Octopus.Core.Model.Projects.Updaters;

internal class StepNameChangesValidator
{
    static readonly Regex HasAdditionalInvalidCharactersForADeploymentProcessComponentName = new Regex(@"[\[\]]", RegexOptions.Compiled);
    const string NameErrorTemplate = "'{0}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.";

    public IEnumerable<ValidationFailure> Validate(IReadOnlyList<DeploymentStep> original, IReadOnlyList<DeploymentStep> newSteps)
    {
        var stepErrors = CollectStepNameErrors(original, newSteps);
        var actionErrors = CollectActionNameErrors(original, newSteps);

        return stepErrors.Concat(actionErrors).ToArray();
    }

    IEnumerable<ValidationFailure> CollectStepNameErrors(IReadOnlyList<DeploymentStep> original, IReadOnlyList<DeploymentStep> newSteps)
    {
        return newSteps
            .Where(step=> HasNameBecomeInvalid(original.FirstOrDefault(o => o.Id == step.Id), step))
            .Select(step => new ValidationFailure("Step name", string.Format(NameErrorTemplate, step.Name)));
    }

    static IEnumerable<ValidationFailure> CollectActionNameErrors(IReadOnlyList<DeploymentStep> original, IReadOnlyList<DeploymentStep> newSteps)
    {
        // Original actions are flattened across all steps, so an action moved to another step
        // still finds its original by Id.
        var originalActions = original.SelectMany(s => s.Actions).ToList();
        return newSteps
            .SelectMany(s => s.Actions)
            .Where(action => HasNameBecomeInvalid(originalActions.FirstOrDefault(o => o.Id == action.Id), action))
            .Select(step => new ValidationFailure("Action name", string.Format(NameErrorTemplate, step.Name)));
    }

    static bool HasNameBecomeInvalid(INamed original, INamed newState)
    {
        // The name comparison is ordinal and case-sensitive, so renaming "a[1]" to "A[1]" counts
        // as a change and fails. A null new name is treated as empty and passes.
        if (original != null && original.Name.Equals(newState.Name))
            return false;

        return HasAdditionalInvalidCharactersForADeploymentProcessComponentName.IsMatch(newState.Name ?? string.Empty);
    }
}
