using System;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// This should be seen as a temporary thing, that should go away when we have a proper implementation.
/// The purpose is so that we can run up to a certain step, run that step, over multiple components.
/// </summary>
public class ServiceBasedUpdateMachinesInDeploymentExecution : UpdateMachinesInDeploymentExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedUpdateMachinesInDeploymentExecution(IUnitOfWorkExecutor unitOfWorkExecutor)
        : base(Guid.NewGuid()) =>
        this.unitOfWorkExecutor = unitOfWorkExecutor;

    protected override async Task<ExecutionOutcome> OnMachineVariableUpdate(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        await unitOfWorkExecutor.Execute<Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated.VariableSetPersister>(
            async (persistVariableSet, ct) => {
                // The variable set is keyed by the server task id, so updates from different steps
                // of the same task overwrite one set.
                await persistVariableSet.UpdateVariableSet(props.ServerTaskId, props.ExecutionPlan.Manifest.Variables, executionCancellation.OperationCancellationToken);
            }, executionCancellation.OperationCancellationToken);
        return ExecutionOutcome.Complete();
    }
}
