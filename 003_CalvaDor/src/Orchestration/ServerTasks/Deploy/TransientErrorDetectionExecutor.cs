/*
 * Runs a deployment action and, where allowed, turns target connectivity failures into skipped
 * machines instead of a failed run. The first overload maps a stored deployment target to the
 * execution model and hands off to the second. Failures are handled in two tiers. A transient
 * target exception removes the machine from the plan and takes it offline. Any other exception
 * goes to the sub controller, which decides whether it is transient and skippable; if it is not,
 * the exception is rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class TransientErrorDetectionExecutor : ITransientErrorDetectionExecutor
{
    readonly IMachineOfflineService machineOfflineService;
    readonly IEndpointService endpointService;
    readonly IClock clock;

    public TransientErrorDetectionExecutor(IMachineOfflineService machineOfflineService, IEndpointService endpointService, IClock clock)
    {
        this.machineOfflineService = machineOfflineService;
        this.endpointService = endpointService;
        this.clock = clock;
    }

    public async Task Execute(Func<CancellationToken, Task> action, ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken,
        DeploymentTarget deploymentTarget = null)
    {
        await Execute(action, plan, taskLog, cancellationToken, MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointService));
    }

    public async Task Execute(Func<CancellationToken, Task> action, ExecutionPlan plan, ITaskLog taskLog, CancellationToken cancellationToken,
        ExecutionsDeploymentTarget deploymentTarget)
    {
        try
        {
            await action(cancellationToken);
        }
        catch (TransientDeploymentTargetException exception)
        {
            // The passed target takes precedence over the one carried by the exception. The
            // machine is removed from the plan before it is marked offline at the current clock
            // time.
            var machineId = (deploymentTarget?.Id ?? exception.Target.Id).ToMachineId();
            var error = KnownExecutionError.Create(exception.InnerException);
            TransientErrorDetectionExecutorSubController.LogExceptionAndRemoveMachineFromExecution(plan, machineId, error, taskLog);
            await machineOfflineService.TakeMachineOfflineAndCommit(machineId, clock.GetCurrentInstant(), cancellationToken);
        }
        catch (Exception exception)
        {
            var transientErrorHandled = TransientErrorDetectionExecutorSubController.DetectTransientError(KnownExecutionError.Create(exception), plan, taskLog, deploymentTarget);
            // A bare throw keeps the original exception and its stack trace. The null check also
            // protects the offline call below, which needs the target's id.
            if (!transientErrorHandled || deploymentTarget == null)
            {
                throw;
            }
            await machineOfflineService.TakeMachineOfflineAndCommit(deploymentTarget.Id.ToMachineId(), clock.GetCurrentInstant(), cancellationToken);
        }
    }
}
