using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model.Process;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.Targets.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public static class DeploymentActionExtensionMethods
{
    /// <summary>
    /// Returns true when the handler cannot run on a target, when there is no target, when the
    /// target runs in-process, or when the step or endpoint points at a worker. Returns false only
    /// when there is no handler.
    /// </summary>
    public static bool WillAcquirePackageOnAWorker(
        this ExecutionAction deploymentAction,
        IActionHandler? actionHandler,
        ExecutionsDeploymentTarget? deploymentTarget,
        IImmutableVariableDictionary actionVariables
    )
    {
        return ExecutionLocationHelpers.WillExecuteOnAWorker(actionHandler, deploymentTarget, actionVariables, deploymentAction.HasWorkerPoolSet, deploymentAction.IsScriptAction);
    }

    public static bool WillAcquirePackageOnSingleWorkerWithNoContext(
        this ExecutionAction deploymentAction,
        IActionHandler? actionHandler,
        IList<string> targetRoles,
        List<ExecutionsDeploymentTarget> deploymentTargets,
        IImmutableVariableDictionary actionVariables
    )
    {
        return deploymentAction.WillAcquirePackageOnSingleWorkerWithNoContextInternal(actionHandler, targetRoles, deploymentTargets, actionVariables);
    }

    public static bool WillAcquirePackageOnSingleWorkerWithNoContext(
        this ExecutionAction deploymentAction,
        IActionHandler? actionHandler,
        IList<string> targetRoles,
        List<DeploymentTarget> deploymentTargets,
        IImmutableVariableDictionary actionVariables
    )
    {
        return deploymentAction.WillAcquirePackageOnSingleWorkerWithNoContextInternal(actionHandler, targetRoles, deploymentTargets, actionVariables);
    }

    /// <summary>
    /// Generic so that both the execution-model targets and the stored targets share one rule. Only
    /// the count of the list is read, so the element type does not matter.
    /// </summary>
    private static bool WillAcquirePackageOnSingleWorkerWithNoContextInternal<T>(
        this ExecutionAction deploymentAction,
        IActionHandler? actionHandler,
        IList<string> targetRoles,
        List<T> deploymentTargets,
        IImmutableVariableDictionary actionVariables
    )
    {
        // Only one cases where an acquisition step is definitively NOT used: when we're definitively doing a single worker deployment and the worker step it contains doesn't require a package.
        // If we're really unsure what it will do, we can say that it maybe is using the package step.
        if (actionHandler == null)
        {
            return false;
        }

        // Any matched target means the package goes to targets, so this is never a single-worker
        // run with no target context.
        if (deploymentTargets.Any())
        {
            return false;
        }

        var pkgRequirement = !actionHandler.CanRunOnDeploymentTarget;
        // No target roles means the step cannot be tied to a target, so it can only run on a
        // worker.
        var executingOnWorkerWithNoContext = targetRoles.None();
        var wantsToRunOnAWorker = ExecutionLocationHelpers.ActionWantsToRunOnAWorker(deploymentAction.HasWorkerPoolSet, deploymentAction.IsScriptAction, actionVariables);
        if (pkgRequirement || executingOnWorkerWithNoContext || wantsToRunOnAWorker)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A blank pool variable falls back to the pool set directly on the action, which may itself be
    /// null. A set variable must resolve to a value, or the activity fails.
    /// </summary>
    public static WorkerPoolIdOrName? ResolveWorkerPoolIdOrName(
        this ExecutionAction action,
        IImmutableVariableDictionary actionVariables
    )
    {
        // Built before any check so that both failure paths throw the same message.
        var noWorkerPoolFoundExceptionMessage = $"No variable named '{action.WorkerPoolVariable}' was in scope and set to value for '{action.Name}' so could not determine which worker pool to use";
        if (string.IsNullOrWhiteSpace(action.WorkerPoolVariable))
        {
            return action.WorkerPoolIdOrName;
        }

        if (action.WorkerPoolVariable.IsAnOctostacheExpression())
        {
            // Errors are ignored, so an expression that cannot be evaluated still yields text, or
            // null, and is not thrown.
            var evaluatedVariable = actionVariables.EvaluateIgnoringErrors(action.WorkerPoolVariable);

            // If evaluation still leaves an expression, the referenced parameter had no value to
            // substitute.
            bool IsUnsetWorkerPoolParameter()
            {
                return evaluatedVariable.IsAnOctostacheExpression();
            }

            if (evaluatedVariable == null)
            {
                throw new ActivityFailedException(noWorkerPoolFoundExceptionMessage);
            }

            // The WorkerPool may be defined as a process parameter that has not been set.
            // In this case, leave the worker pool unset as the default worker pool will be used when the process is run.
            if (IsUnsetWorkerPoolParameter())
            {
                return null;
            }

            // The evaluated text may be the name of another variable holding the pool. If it is,
            // that value wins; otherwise the evaluated text is used as the pool id or name.
            var workerPoolId = actionVariables.Get(evaluatedVariable);

            if (workerPoolId != null)
            {
                return workerPoolId.ToWorkerPoolIdOrName();
            }

            return evaluatedVariable.ToWorkerPoolIdOrName();
        }

        // A plain name is looked up directly. A missing, empty or whitespace-only value fails the
        // activity and does not fall back to the action's own pool.
        var worker = actionVariables.Get(action.WorkerPoolVariable);
        if (string.IsNullOrWhiteSpace(worker))
        {
            throw new ActivityFailedException(noWorkerPoolFoundExceptionMessage);
        }

        return worker.ToWorkerPoolIdOrName();
    }
}

internal static class ExecutionLocationHelpers
{
    /// <summary>
    /// The checks run in order, and the first match decides. A missing handler gives false; a
    /// target-less handler, an unknown target or an in-process target gives true. After that,
    /// either the target's endpoint alone decides, or the step's hints and the endpoint together
    /// decide.
    /// </summary>
    internal static bool WillExecuteOnAWorker(
        IActionHandler? actionHandler,
        ExecutionsDeploymentTarget? deploymentTarget,
        IImmutableVariableDictionary actionVariables,
        bool hasWorkerPoolSet,
        bool isScriptAction)
    {
        if (actionHandler == null)
        {
            return false;
        }

        // Remote script step, no package required, likely to be worker
        if (!actionHandler.CanRunOnDeploymentTarget)
        {
            return true;
        }

        // can run on target but no data on endpoint execution location so cannot reliably say
        if (deploymentTarget is null)
        {
            return true;
        }

        // An in-process target has no remote agent of its own, so work is counted as worker
        // execution.
        if (deploymentTarget.IsInProcess)
        {
            return true;
        }

        // Deployment target has control over execution location. Step may have hints to export to workers but should ultimately respect deployment target.
        if (actionHandler.DeploymentTargetsDeterminesExecutionLocation)
        {
            return deploymentTarget.Endpoint.RunsOnWorker;
        }

        return ActionWantsToRunOnAWorker(hasWorkerPoolSet, isScriptAction, actionVariables) || deploymentTarget.Endpoint.RunsOnWorker;
    }

    internal static bool ActionWantsToRunOnAWorker(bool hasWorkerPoolSet, bool isScriptAction, IImmutableVariableDictionary actionVariables)
    {
        // RunOnServer is read only for script actions and defaults to false when unset. A set
        // worker pool counts for any action type.
        return hasWorkerPoolSet || (isScriptAction && actionVariables.GetFlag(SpecialVariables.Action.RunOnServer, false));
    }
}
