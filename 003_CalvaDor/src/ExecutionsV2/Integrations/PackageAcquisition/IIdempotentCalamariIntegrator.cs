/*
 * Declares Calamari integration for package retention and commands. HandleToCompletion takes a
 * retention side effect and has an overload that also takes an execution plan, which may be null.
 * ExecuteCommand takes an idempotent Calamari command together with a task log.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using ExecutionPlan = CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionPlan;
using RunPackageRetentionSideEffect = CalvaDor.ExecutionsV2.Model.PackageAcquisition.RunPackageRetentionSideEffect;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;

public interface IIdempotentCalamariIntegrator
{
    Task HandleToCompletion(RunPackageRetentionSideEffect sideEffect, CancellationToken cancellationToken);
    Task HandleToCompletion(RunPackageRetentionSideEffect sideEffect, ExecutionPlan? executionPlan, CancellationToken cancellationToken);
    Task ExecuteCommand(IdempotentCalamariCommand command, ITaskLog taskLog, CancellationToken cancellationToken);
}
