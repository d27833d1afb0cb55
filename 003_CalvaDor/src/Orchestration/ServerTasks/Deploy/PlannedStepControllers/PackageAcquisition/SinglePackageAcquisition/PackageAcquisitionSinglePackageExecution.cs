/*
 * Tracks the acquisition of one planned package or Git resource, identified by Id and by the
 * acquisition task plan it belongs to. StartInternal looks up that plan in props and hands it to
 * the props' acquisition strategy. HandleInternal reacts only to acquire success or failure events
 * whose execution ID equals Id. It records the reported task data in the execution plan's
 * acquired-artifact maps, then completes or fails. Any other message leaves it Executing.
 */
using System.Linq;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;

public class PackageAcquisitionSinglePackageExecution : CompletableGenericExecution<PackageAcquisitionSinglePackageTransientAndGuidanceProps>
{
#pragma warning disable CS8618
    /// <summary>
    /// CS8618 is suppressed because this constructor leaves DataVersion unset.
    /// </summary>
    public PackageAcquisitionSinglePackageExecution(
        PackageAcquisitionSinglePackageExecutionId id,
        AcquisitionTaskPlanExecutionId acquisitionTaskPlanExecutionId)
#pragma warning restore CS8618
    {
        Id = id;
        AcquisitionTaskPlanExecutionId = acquisitionTaskPlanExecutionId;
    }

    public byte[] DataVersion { get; private set; }

    public PackageAcquisitionSinglePackageExecutionId Id { get; private set; }

    public AcquisitionTaskPlanExecutionId AcquisitionTaskPlanExecutionId { get; private set; }

    protected override async Task<ExecutionOutcome> StartInternal(PackageAcquisitionSinglePackageTransientAndGuidanceProps props, IExecutionCancellation executionCancellation)
    {
        // First throws if props holds no plan with this ID, so the plan list must include the one
        // this execution was created for.
        var planExecution = props.AcquisitionTaskPlans.First(x => x.Id == AcquisitionTaskPlanExecutionId);

        // With ServiceBasedSinglePackageAcquisitionStrategy the acquisition runs inside this call,
        // so the returned outcome is already Complete or Failed.
        return await props.SinglePackageAcquisitionStrategy.SendPackage(
            props,
            executionCancellation,
            planExecution.AcquisitionTaskPlan,
            Id
        );
    }

    protected override async Task<ExecutionOutcome> HandleInternal(PackageAcquisitionSinglePackageTransientAndGuidanceProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        switch (message)
        {
            case AcquirePackagesSuccessfulEvent acquirePackagesSuccessfulEvent:
                // An event addressed to another single-package execution leaves this one Executing
                // and its plan untouched.
                if (acquirePackagesSuccessfulEvent.PackageAcquisitionSinglePackageExecutionId != Id)
                {
                    return ExecutionOutcome.Executing();
                }

                props.Logger.Information("Processing AcquirePackagesSuccessfulEvent");

                var acquisitionTaskData = MapFromAcquisitionTaskDataDtoToAcquisitionTaskData.Map(acquirePackagesSuccessfulEvent.AcquisitionTaskDataDto);
                ApplyAcquisitionTaskDataToPlannedAcquisitionTaskPlan(props, acquisitionTaskData);

                return ExecutionOutcome.Complete();

            case AcquirePackageFailedEvent acquirePackageFailedEvent:
                if (acquirePackageFailedEvent.PackageAcquisitionSinglePackageExecutionId != Id)
                {
                    return ExecutionOutcome.Executing();
                }

                props.Logger.Information("Processing AcquirePackagesFailedEvent");

                // Task data is applied on failure too, so whatever the failed acquisition reported
                // is recorded before the execution fails with the mapped error.
                var failedAcquisitionTaskData = MapFromAcquisitionTaskDataDtoToAcquisitionTaskData.Map(acquirePackageFailedEvent.AcquisitionTaskDataDto);
                ApplyAcquisitionTaskDataToPlannedAcquisitionTaskPlan(props, failedAcquisitionTaskData);

                return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(acquirePackageFailedEvent.Exception));
        }

        // Any other message type is ignored.
        return ExecutionOutcome.Executing();
    }

    private void ApplyAcquisitionTaskDataToPlannedAcquisitionTaskPlan(PackageAcquisitionSinglePackageTransientAndGuidanceProps props, AcquisitionTaskData acquisitionTaskData)
    {
        // The plan is looked up again rather than kept from StartInternal, under the same rule
        // that it must exist.
        var plannedAcquisitionTaskPlan = props.AcquisitionTaskPlans.First(x => x.Id == AcquisitionTaskPlanExecutionId);
        ApplyAcquisitionTaskDataToArtifactMap(props, plannedAcquisitionTaskPlan, acquisitionTaskData);
    }

    private static void ApplyAcquisitionTaskDataToArtifactMap(PackageAcquisitionSinglePackageTransientAndGuidanceProps props, ExecutionsV2.Model.PackageAcquisition.AcquisitionTaskPlanExecution plannedAcquisitionTaskPlan, AcquisitionTaskData acquisitionTaskData)
    {
        // A PackageIdentity selects AcquiredPackages and any other identity selects
        // AcquiredGitResources. Casting one branch to AcquiredArtifactMap gives the conditional a
        // single type.
        var acquiredArtifactMap = plannedAcquisitionTaskPlan.AcquisitionTaskPlan.WorkItem.DependencyIdentity is Core.Packages.PackageIdentity
            ? (ExecutionsV2.Model.Planning.AcquiredArtifactMap)props.ExecutionPlan.State.AcquiredPackages
            : props.ExecutionPlan.State.AcquiredGitResources;
        acquiredArtifactMap.ApplyAcquisitionTaskData(acquisitionTaskData, props.Logger);
    }
}
