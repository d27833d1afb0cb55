/*
 * Rewrites deployment steps whose actions come from step packages into built-in action types and
 * collects the variables the rewritten actions need. The constructor indexes the injected mappers
 * by action type and major version. TransformStepPackageSteps clones the steps and looks up a
 * mapper for each step-package action. For each match it merges the mapped properties into the
 * action, redirects the action's type and adds the mapped variables to one shared collection.
 * Actions with no matching mapper are left as they are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution
{
    public class StepPackageProcessTransformer : IStepPackageProcessTransformer
    {
        readonly StepPackageReplacedExecutionFeatureToggleV2 featureToggle;
        readonly IDictionary<(string, int), IStepPackageReplacementActionMapper> mappers;

        public StepPackageProcessTransformer(StepPackageReplacedExecutionFeatureToggleV2 featureToggle,
                                             IEnumerable<IStepPackageReplacementActionMapper> mappers)
        {
            this.featureToggle = featureToggle;
            // ToDictionary throws ArgumentException if two mappers share the same action type and
            // major version.
            this.mappers = mappers.ToDictionary(mapper => (mapper.StepPackageActionType, mapper.StepPackageMajorVersion));
        }

        public async Task<(IReadOnlyList<DeploymentStep>, VariableCollection)> TransformStepPackageSteps(
            IReadOnlyList<DeploymentStep> steps, VariableSet variables,
            ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var mappedVariables = variables.Variables.ToVariableCollection();
            // With the toggle off, the original step list is returned untouched, together with the
            // converted variables.
            if (!await featureToggle.IsEnabled(cancellationToken))
                return (steps, mappedVariables);

            // Clone so we don't accidentally modify the in-memory process
            var mappedSteps = steps.Select(s => s.DeepClone()).ToList();
            foreach (var mappedStep in mappedSteps)
            {
                foreach (var action in mappedStep.Actions)
                {
                    // Are we an action that references a Step Package
                    if (!action.IsFromStepPackage())
                        continue;

                    // Only the major version selects the mapper: a StepPackageVersion of "2.1.0"
                    // on an aws-s3-create-bucket action looks up ("aws-s3-create-bucket", 2),
                    // which is the version 2 mapper.
                    var semanticVersion = SemVerFactory.CreateVersion(action.StepPackageVersion, false);
                    if (!mappers.TryGetValue((action.ActionType, semanticVersion.Major), out var mapper))
                        continue;

                    taskLog.Verbose(
                        $"Mapping Step Package action of type {action.ActionType} v{action.StepPackageVersion} to type {mapper.RedirectedActionType}");
                    // Mutate the process in place. Step package inputs and action properties properties overlap so don't need to merge here
                    var mappedDelta = mapper.MapFromStepPackage(
                        action.Inputs ?? throw new DomainException("Could not find StepPackageInputs to map"),
                        mappedVariables);

                    // Inputs are logged at this point because they are cleared a few lines below.
                    taskLog.Verbose($"Step Package inputs: {action.Inputs}");
                    taskLog.Verbose($"Mapped properties: " + Newtonsoft.Json.JsonConvert.SerializeObject(mappedDelta.Properties));
                    if (mappedDelta.Properties != null)
                        action.Properties.AddRange(mappedDelta.Properties);
                    // Once the type is redirected, the step package version and inputs are
                    // cleared, which leaves a plain action of the redirected type.
                    action.ActionType = mapper.RedirectedActionType;
                    action.StepPackageVersion = null;
                    action.Inputs = null;

                    // Variables always have their `.{ActionName}` IndexVariables.
                    // We need to add the unscoped `Octopus.ActionTarget.` variables used for executing the action
                    // as well as the scoped variables for `Step Outputs`
                    VariableCollectionUtilities.AddScopedActionVariables(mappedVariables, mappedDelta.Variables, action.Id);
                    VariableCollectionUtilities.AddUnscopedIndexedActionVariables(mappedVariables, mappedDelta.Variables, action.Name);
                }
            }

            return (mappedSteps, mappedVariables);
        }
    }
}
