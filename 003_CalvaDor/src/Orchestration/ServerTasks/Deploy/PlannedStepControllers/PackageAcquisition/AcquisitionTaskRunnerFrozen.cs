/*
 * Runs one package acquisition task. It acquires the package, merges the collected acquisition
 * data into the acquired-artifact map, logs the staged result, and then registers the package and
 * updates the acquired artifact, in that order. If any of these steps throws a transient error for
 * a deployment target whose connectivity policy lets the machine be skipped, the error is rethrown
 * wrapped in TransientDeploymentTargetException. Any other exception is rethrown with its original
 * stack trace.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using Octopus.Configuration;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

class AcquisitionTaskRunnerFrozen
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly ILogger logger;

    public AcquisitionTaskRunnerFrozen(ITaskLogFactory taskLogFactory, ILogger logger)
    {
        this.taskLogFactory = taskLogFactory;
        this.logger = logger;
    }

    public async Task Run(
        IAcquisitionTask acquisitionTask,
        AcquiredArtifactMap acquiredArtifactMap,
        PlannedStep step,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        BaseExecutionPlanner planner,
        ExecutionPlan plan,
        IMachineService machineService,
        CancellationToken guidanceCancellationToken)
    {
        // Null unless the task is an AcquireMachinePackageTask. The null-conditional reads in the
        // log call and the type test in the catch block rely on that.
        var machine = (acquisitionTask as AcquireMachinePackageTask)?.Machine;

        var taskLog = taskLogFactory.GetTaskLog(step);

        try
        {
            // A fresh data holder collects what Acquire records. It is applied to the map only
            // after Acquire returns, so a throw from Acquire leaves the map untouched by this
            // call.
            var acquisitionTaskData = new AcquisitionTaskData();
            var versionedPackage = await acquisitionTask.Acquire(acquisitionTaskData.AcquiredArtifactMapPackageData, taskLog,
                plannedAcquisitionTaskPlan.TaskLog, guidanceCancellationToken);
            acquiredArtifactMap.ApplyAcquisitionTaskData(acquisitionTaskData, logger);

            logger.Verbose("Staged package: {DeploymentId}, {ActionIds}, {PackageId}, {Version}, {PackagePath}, {MachineId} {MachineName} ({InContextOf})", plan.ModellingExecutionId,
                plannedAcquisitionTaskPlan.WorkItem?.ActionPackagesReferences.Select(p => p.ActionId), versionedPackage.PackageId, versionedPackage.Version, (versionedPackage as StagedPackage)?.FullPathOnRemoteMachine, machine?.Id,
                machine?.Name, (acquisitionTask as AcquireMachinePackageTask)?.InContextOf.Select(c => c.Id));

            // Registration takes the package Acquire returned and must finish before the artifact
            // update. Both steps work against the same shared map.
            await acquisitionTask.RegisterPackageAfterStagingFrozen(plannedAcquisitionTaskPlan.TaskLog, acquiredArtifactMap, versionedPackage, guidanceCancellationToken);
            await acquisitionTask.UpdateAcquiredArtifactAfterRegistrationFrozen(versionedPackage, plannedAcquisitionTaskPlan.TaskLog, acquiredArtifactMap, guidanceCancellationToken, plan.ModellingExecutionId);
        }
        catch (Exception ex)
        {
            // All three conditions must hold. Because && short-circuits, the skip check against
            // the machine service is awaited only for a deployment target whose error is transient
            // and whose work item is a machine plan.
            if (machine is ExecutionsDeploymentTarget deploymentTarget && TargetTransientErrorDetectionStrategy.IsTransient(ex) &&
                plannedAcquisitionTaskPlan.WorkItem is MachinePackageAcquisitionTaskPlan machinePackageAcquisitionTaskPlan &&
                await machineService.CanMachineBeSkippedDuringDeployment(deploymentTarget, machinePackageAcquisitionTaskPlan.ConnectivityPolicy, guidanceCancellationToken))
            {
                throw new TransientDeploymentTargetException(deploymentTarget, ex);
            }

            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, which
            // `throw ex` would reset.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
