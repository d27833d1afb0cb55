/*
 * Acquires one planned package or Git resource for a step through two entry points. AcquireFrozen
 * builds the acquisition task from the plan's work item and runs it against the matching
 * acquired-artifact map, while Acquire hands the plan pieces to the runner's Run. Both wrap the
 * work in a Polly retry policy that logs each retry to the step's task log. Each attempt makes a
 * new call to the unit-of-work executor rather than reusing the previous attempt's call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Polly;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    public class SinglePackageAcquirer : ISinglePackageAcquirer
    {
        /// <summary>
        /// This is a retry count, not an attempt count: with 3 retries, an acquisition runs at most
        /// 4 times before the last exception propagates.
        /// </summary>
        private const int MaxRetries = 3;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly ITaskLogFactory taskLogFactory;

        public SinglePackageAcquirer(IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLogFactory taskLogFactory)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLogFactory = taskLogFactory;
        }

        public async Task AcquireFrozen(ExecutionPlan plan,
            BaseExecutionPlanner planner,
            Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
            PlannedStep step,
            string callerName,
            IDeploymentPackageDownloader packageDownloader,
            IMachineService machineService,
            IGitResourcePackageCreator gitResourcePackageCreator,
            CancellationToken octoParallelCancellationToken)
        {
            var stepTaskLog = taskLogFactory.GetTaskLog(step);
            // Only TransientDeploymentTargetException and SqlException trigger a retry; any other
            // exception passes straight through. The callback logs attempts 1 to 3 as warnings.
            await Policy.Handle<TransientDeploymentTargetException>().Or<SqlException>().RetryAsync(MaxRetries, (exception, retryCount) =>
            {
                stepTaskLog.Warn(exception, $"Exception encountered while acquiring package. Retrying... (attempt {retryCount} of {MaxRetries})");
            }).ExecuteAsync(async () =>
            {
                // The caller name, suffixed with .OctoParallel, labels the unit of work. The token
                // the executor passes in, not the caller's token, is what reaches the runner.
                await unitOfWorkExecutor.Execute<IAcquisitionTaskFactory, IAcquisitionTaskRunner>(
                    async (acquisitionTaskFactory, acquisitionTaskRunner, uowCancellationToken) =>
                    {
                        var task = acquisitionTaskFactory.CreateFromPlan(plannedAcquisitionTaskPlan.WorkItem, packageDownloader, gitResourcePackageCreator);
                        // Package dependencies use the AcquiredPackages map and every other
                        // identity uses AcquiredGitResources. The cast gives both branches of the
                        // conditional a common type.
                        var artifacts = plannedAcquisitionTaskPlan.WorkItem.DependencyIdentity is PackageIdentity ? (AcquiredArtifactMap)plan.State.AcquiredPackages : plan.State.AcquiredGitResources;

                        await acquisitionTaskRunner.RunFrozen(task,
                            artifacts,
                            step,
                            plannedAcquisitionTaskPlan,
                            planner,
                            plan,
                            machineService,
                            uowCancellationToken);
                    },
                    octoParallelCancellationToken,
                    $"{callerName}.OctoParallel");
            });
        }

        public async Task Acquire(ExecutionPlan plan,
            ModellingExecutionId modellingExecutionId,
            BaseExecutionPlanner planner,
            Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
            PlannedStep step,
            string callerName,
            IDeploymentPackageDownloader packageDownloader,
            IMachineService machineService,
            IGitResourcePackageCreator gitResourcePackageCreator,
            CancellationToken octoParallelCancellationToken)
        {
            var stepTaskLog = taskLogFactory.GetTaskLog(step);
            await Policy.Handle<TransientDeploymentTargetException>().Or<SqlException>().RetryAsync(MaxRetries, (exception, retryCount) =>
            {
                stepTaskLog.Warn(exception, $"Exception encountered while acquiring package. Retrying... (attempt {retryCount} of {MaxRetries})");
            }).ExecuteAsync(async () =>
            {
                // Resolves only the runner here and leaves task creation to Run, which also
                // receives the downloader and the Git resource creator directly.
                await unitOfWorkExecutor.Execute<IAcquisitionTaskRunner>(
                    async (acquisitionTaskRunner, uowCancellationToken) =>
                    {
                        await acquisitionTaskRunner.Run(step,
                            plannedAcquisitionTaskPlan,
                            planner,
                            plan,
                            machineService,
                            packageDownloader,
                            gitResourcePackageCreator,
                            uowCancellationToken);
                    },
                    octoParallelCancellationToken,
                    $"{callerName}.OctoParallel");
            });
        }
    }
}
