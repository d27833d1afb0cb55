/*
 * Runs package retention inline instead of through a message. RunRetention executes the idempotent
 * Calamari command inside a unit of work obtained from the executor, writing to a task log keyed
 * by the command's correlation id. It returns Complete when the command finishes, or Failed with
 * the exception wrapped as a known execution error.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class ServiceBasedRunRetentionStrategy(IUnitOfWorkExecutor unitOfWorkExecutor) : IRunRetentionStrategy
    {
        public async Task<ExecutionOutcome> RunRetention(
            Server.ExecutionsV2.Model.ExecutionProps.PackageRetentionOnMachineTransientAndGuidanceProps props,
            Server.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari.IdempotentCalamariCommand command,
            Server.ExecutionsV2.MessageContracts.ServiceBus.TinyType.PackageRetentionOnMachineCommandExecutionId executionId,
            Server.ExecutionsV2.Model.Cancellation.IExecutionCancellation executionCancellation)
        {
            using var activity = ExecutionsActivitySources.Packages.StartActivity("ServiceBasedRunRetentionStrategy.RunRetention");

            // The unit of work receives the execution's OperationCancellationToken, and the lambda
            // runs the command with the token it is given. Because the lambda catches exceptions,
            // a failing command yields a Failed outcome instead of an exception.
            return await unitOfWorkExecutor.Execute<IIdempotentCalamariIntegrator, ExecutionOutcome>(
                async (idempotentCalamariIntegrator, ct) =>
                {
                    var taskLog = props.TaskLogFactory.Create(command.CorrelationId);
                    try
                    {
                        await idempotentCalamariIntegrator.ExecuteCommand(command, taskLog, ct);
                        return ExecutionOutcome.Complete();
                    }
                    catch (Exception e)
                    {
                        return ExecutionOutcome.Failed(KnownExecutionError.Create(e));
                    }
                },
                executionCancellation.OperationCancellationToken,
                "RunRetention");
        }
    }
}
