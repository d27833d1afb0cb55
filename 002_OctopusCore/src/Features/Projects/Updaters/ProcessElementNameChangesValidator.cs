/*
 * Reports names in a changed deployment process that have newly become invalid, so names that
 * already held now-disallowed characters keep passing. Top-level process elements, and the actions
 * inside deployment steps, are each matched to their originals by Id. Only added or renamed ones
 * are tested against the bracket pattern, and their failures are labelled "Step name" or "Action
 * name".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;

namespace Octopus.Core.Features.Projects.Updaters
{
    class ProcessElementNameChangesValidator
    {
        const string NameErrorTemplate = "'{0}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.";
        
        public IEnumerable<ValidationFailure> Validate(
            IReadOnlyList<IProcessElement> original,
            IReadOnlyList<IProcessElement> newSteps)
        {
            var processElementErrors = CollectProcessElementNameErrors(original, newSteps);
            var actionErrors = CollectActionNameErrors(
                original.OfType<DeploymentStep>().ToList(),
                newSteps.OfType<DeploymentStep>().ToList());
            // ToArray runs both lazy queries now, so the result can be enumerated repeatedly
            // without repeating the lookups.
            return processElementErrors.Concat(actionErrors).ToArray();
        }

        IEnumerable<ValidationFailure> CollectProcessElementNameErrors(IReadOnlyList<IProcessElement> original, IReadOnlyList<IProcessElement> newProcessElements)
        {
            return newProcessElements
                .Where(step => HasNameBecomeInvalid(original.FirstOrDefault(o => o.Id == step.Id), step))
                .Select(step => new ValidationFailure("Step name", string.Format(NameErrorTemplate, step.Name)));
        }

        static IEnumerable<ValidationFailure> CollectActionNameErrors(IReadOnlyList<DeploymentStep> original,
            IReadOnlyList<DeploymentStep> newSteps)
        {
            // Actions are flattened across all original steps, so an action moved to another step
            // still finds its original by Id.
            var originalActions = original.SelectMany(s => s.Actions).ToList();
            return newSteps
                .SelectMany(s => s.Actions)
                .Where(action => HasNameBecomeInvalid(originalActions.FirstOrDefault(o => o.Id == action.Id), action))
                .Select(step => new ValidationFailure("Action name", string.Format(NameErrorTemplate, step.Name)));
        }

        static bool HasNameBecomeInvalid(INamed? original, INamed newState)
        {
            // For example, an original "Build [x]" kept as "Build [x]" returns false here. The
            // same name reached by renaming from "Build", or on a new element with no original,
            // goes on to the regex and fails. A null name is tested as empty and passes.
            if (original != null && original.Name.Equals(newState.Name))
            {
                return false;
            }

            return HasAdditionalInvalidCharactersForADeploymentProcessComponentName.IsMatch(newState.Name ?? "");
        }

        // These are characters that were ok to include in element names on a deployment process until we added restrictions.
        // We need to only validate against any _additional_ ones so we don't break existing spaces with legacy ones already in use.
        // '[' and ']' were our multi-line character until we changed it to '#'.
        private static readonly Regex HasAdditionalInvalidCharactersForADeploymentProcessComponentName = new Regex("[\\[\\]]", RegexOptions.Compiled);
    }
}
