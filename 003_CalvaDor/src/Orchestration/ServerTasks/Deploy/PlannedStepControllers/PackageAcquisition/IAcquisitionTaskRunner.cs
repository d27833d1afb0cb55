/*
 * Runs one planned acquisition task for a step against a machine service, in two variants.
 * RunFrozen is handed an existing IAcquisitionTask and an AcquiredArtifactMap. Run instead
 * receives a package downloader and a git resource package creator.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public interface IAcquisitionTaskRunner
{
    Task RunFrozen(
        IAcquisitionTask acquisitionTask,
        AcquiredArtifactMap acquiredArtifactMap,
        PlannedStep step,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        BaseExecutionPlanner planner,
        ExecutionPlan plan,
        IMachineService machineService,
        CancellationToken cancellationToken);
    
    /// <summary>
    /// Both variants share the step, planned task, planner, plan and machine service, so a caller
    /// switches between them by changing only the differing arguments.
    /// </summary>
    Task Run(
        PlannedStep step,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        BaseExecutionPlanner planner,
        ExecutionPlan plan,
        IMachineService machineService,
        IDeploymentPackageDownloader packageDownloader,
        IGitResourcePackageCreator gitResourcePackageCreator,
        CancellationToken cancellationToken);
}
