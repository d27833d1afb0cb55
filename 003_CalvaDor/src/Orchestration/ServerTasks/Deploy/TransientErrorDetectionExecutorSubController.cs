/*
 * Static helpers, shared with the executor, that decide whether a failed machine can be skipped
 * and that drop it from a running plan.
 */
using Octopus.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Plumbing;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class TransientErrorDetectionExecutorSubController
{
    /// <summary>
    /// Returns true only when there is a target, the error is classed as transient, and the plan's
    /// connectivity policy lets the target be skipped. In that case it logs the error and removes
    /// the machine; otherwise it changes nothing and the caller rethrows.
    /// </summary>
    public static bool DetectTransientError(KnownExecutionError exception, ExecutionPlan plan,
        ITaskLog taskLog, ExecutionsDeploymentTarget deploymentTarget)
    {
        if (deploymentTarget != null &&
            TargetTransientErrorDetectionStrategy.IsTransient(exception) &&
            deploymentTarget.CanBeSkippedDuringDeployment(plan.ConnectivityPolicy))
        {
            LogExceptionAndRemoveMachineFromExecution(plan, deploymentTarget.Id.ToMachineId(), exception, taskLog);
            return true;
        }

        return false;
    }

    public static void LogExceptionAndRemoveMachineFromExecution(ExecutionPlan plan, MachineId machineId,
        KnownExecutionError exception, ITaskLog taskLog)
    {
        taskLog.Warn("The target machine is unavailable and the project allows skipping unavailable machines.");
        taskLog.Verbose(exception.PrettyPrint(true));
        plan.RemoveMachineFromDeployment(machineId);
    }
}
