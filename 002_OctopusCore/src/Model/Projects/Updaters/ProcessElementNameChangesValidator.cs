/*
 * Reports names in an edited deployment process that newly contain square brackets. Validate
 * checks every process element against the original list, then every action of the deployment
 * steps, matching items by Id. It returns the step failures followed by the action failures as one
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters
{
    class ProcessElementNameChangesValidator
    {
        const string NameErrorTemplate = "'{0}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes.";
        static readonly Regex HasAdditionalInvalidCharactersForADeploymentProcessComponentName = new Regex(@"[\[\]]", RegexOptions.Compiled);

        public IEnumerable<ValidationFailure> Validate(IReadOnlyList<IProcessElement> original, IReadOnlyList<IProcessElement> newSteps)
        {
            var processElementNameFailures = CollectProcessElementNameErrors(original, newSteps);

            var deploymentSteps = original.OfType<DeploymentStep>().ToList();
            var newDeploymentSteps = newSteps.OfType<DeploymentStep>().ToList();
            var actionNameFailures = CollectActionNameErrors(deploymentSteps, newDeploymentSteps);

            return processElementNameFailures.Concat(actionNameFailures).ToArray();
        }

        IEnumerable<ValidationFailure> CollectProcessElementNameErrors(IReadOnlyList<IProcessElement> original, IReadOnlyList<IProcessElement> newProcessElements)
        {
            return newProcessElements
                .Where(step =>
                {
                    // Elements with no matching Id in the original are treated as new, so their
                    // names are always checked.
                    var originalProcessElementState = original.FirstOrDefault(o => o.Id == step.Id);
                    return HasNameBecomeInvalid(originalProcessElementState, step);
                })
                .Select(step => new ValidationFailure("Step name", string.Format(NameErrorTemplate, step.Name)));
        }

        static IEnumerable<ValidationFailure> CollectActionNameErrors(IReadOnlyList<DeploymentStep> original, IReadOnlyList<DeploymentStep> newSteps)
        {
            // Actions are compared by Id across all steps, so an action moved to another step is
            // still matched to its earlier state.
            var originalActions = original.SelectMany(s => s.Actions).ToList();
            return newSteps.SelectMany(s => s.Actions)
                .Where(action =>
                {
                    var originalActionState = originalActions.FirstOrDefault(o => o.Id == action.Id);
                    return HasNameBecomeInvalid(originalActionState, action);
                })
                .Select(step => new ValidationFailure("Action name", string.Format(NameErrorTemplate, step.Name)));
        }

        /// <summary>
        /// A name identical to the original (case-sensitive comparison) passes even if it contains
        /// brackets, and a null new name is treated as empty and passes. For example, renaming
        /// 'Deploy' to 'Deploy [web]' fails, while leaving 'Deploy [web]' unchanged does not.
        /// </summary>
        private static bool HasNameBecomeInvalid(INamed? original, INamed newState)
        {
            if (original != null && original.Name.Equals(newState.Name))
                return false;

            return HasAdditionalInvalidCharactersForADeploymentProcessComponentName.IsMatch(newState.Name ?? "");
        }
    }
}
