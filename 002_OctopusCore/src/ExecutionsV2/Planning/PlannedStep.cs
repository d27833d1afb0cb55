/*
 * Models one step of an execution plan: its identity, run condition, start trigger,
 * package-acquisition flags and the list of planned actions. Each step carries a log context whose
 * correlation id can be given directly, deserialized, or supplied later by a function. ForTargets
 * expands the actions across deployment targets by copying each action once per target.
 * HasSingleActionForDeploymentTarget then counts how many of those copies belong to a given
 * target.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.ExecutionsV2.Planning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class PlannedStep
    {
        public List<PlannedAction> Actions { get; set; } = new();

        public PlannedStep(CorrelationId taskLogCorrelationId)
        {
            // The id is fixed now; the overload taking a function defers it until first read.
            LogContext = new PlannedStepLogContext(taskLogCorrelationId);
        }

        [JsonConstructor]
        public PlannedStep(PlannedStepLogContext logContext)
        {
            LogContext = logContext;
        }

        public PlannedStep(System.Func<CorrelationId> deferredCorrelationId)
        {
            LogContext = new PlannedStepLogContext(deferredCorrelationId);
        }

        public string? StepId { get; set; }
        public string? Slug { get; set; }
        public string? Name { get; set; }
        public bool UseGuidance { get; set; }
        public ExecutionStepCondition Condition { get; set; }
        public ExecutionStepStartTrigger StartTrigger { get; set; }
        public bool Failed { get; set; }

        public PlannedStepLogContext LogContext { get; protected set; }
        public bool HasTargetRoles { get; set; }
        public bool EnsurePackageAcquisition { get; set; }
        public bool CanRunInParallelWithPackageAcquisition { get; set; }

        public void ForTargets(ExecutionsDeploymentTarget[] targets)
        {
            // With no targets or no actions the list is left as it is, rather than emptied.
            if (targets.None() || Actions.None())
            {
                return;
            }

            // Ordered by target, then action: targets T1, T2 and actions A, B give A@T1, B@T1,
            // A@T2, B@T2, so 2 targets times 2 actions yield 4 copies.
            var updatedActions = targets.SelectMany(target => Actions.Select(action =>
                action.ForTarget(target)
            ));

            // The new list reads the old Actions fully before the property is replaced.
            Actions = new List<PlannedAction>(updatedActions);
        }

        public bool HasSingleActionForDeploymentTarget(string? deploymentTargetId)
        {
            // A null id matches every action, so the result is true only when the step has exactly
            // one action.
            return Actions.Count(act => act.MatchesTargetContext(deploymentTargetId)) == 1;
        }
    }
}
