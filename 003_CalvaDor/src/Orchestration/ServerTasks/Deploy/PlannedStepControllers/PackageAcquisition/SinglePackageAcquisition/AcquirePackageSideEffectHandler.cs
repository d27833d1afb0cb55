/*
 * Handles an AcquirePackageSideEffect message by running one package acquisition and publishing
 * the result as an event. Handle opens a tracing activity linked to the incoming message headers,
 * calls AcquirePackage, then publishes whatever event it returns. AcquirePackage builds a fresh
 * AcquisitionTaskRunner for each message from the injected services. It runs the mapped
 * acquisition plan and turns the runner's tuple into either a failure event or a success event. No
 * state is kept on the handler between messages.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class AcquirePackageSideEffectHandler(
        IAcquisitionTaskFactory acquisitionTaskFactory,
        IMachineService machineService,
        IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory,
        IGitResourcePackageCreator gitResourcePackageCreator,
        DownloadNowPackageDownloader downloadNowPackageDownloader,
        DownloadNowGitResourcePackageCacher downloadNowGitResourcePackageCacher,
        ILogger logger,
        IEnumerable<ITaskLogAppender> appenders)
        : IHandleSideEffect<AcquirePackageSideEffect>
    {
        public async Task Handle(AcquirePackageSideEffect message, NServiceBus.IMessageHandlerContext context)
        {
            // The activity is disposed only when Handle ends, so both the acquisition and the
            // publish fall inside it.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle AcquirePackageSideEffect");
            var @event = await AcquirePackage(message, context.CancellationToken);
            await context.Publish(@event);
        }

        /// <summary>
        /// The task log factory and both memento objects are newly created on every call, so
        /// nothing recorded while handling one message is reused for the next.
        /// </summary>
        async Task<NServiceBus.IEvent> AcquirePackage(AcquirePackageSideEffect message, CancellationToken cancellationToken)
        {
            var taskLogFactory = new TaskLogFactory(appenders, new StatelessTaskLogStateProvider());
            var packageMemento = new DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage>();
            var gitMemento = new DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage>();
            var runner = new AcquisitionTaskRunner(
                taskLogFactory,
                acquisitionTaskFactory,
                machineService,
                gitResourcePackageCreator,
                downloadNowPackageDownloader,
                downloadNowGitResourcePackageCacher,
                deploymentPackageDownloaderFactory,
                logger);

            // The runner reports failure through possibleError rather than by throwing. An
            // exception thrown by Run itself is not caught here, so it escapes Handle before any
            // event is published.
            var (acquisitionTaskData, possibleError) = await runner.Run(
                message.CorrelationId,
                MapFromAcquisitionTaskPlanDtoToAcquisitionTaskPlan.Map(message.AcquisitionTaskPlanDto),
                message.PlannedAcquisitionTaskPlanCorrelationId,
                message.ModellingExecutionId,
                packageMemento,
                gitMemento,
                MapFromPackageCachePolicyDtoToPackageCachePolicy.Map(message.PackageCachePolicy),
                cancellationToken);

            // The task data is mapped before the error check so that both the failed event and the
            // successful event carry it.
            var acquisitionTaskDataDto = MapFromAcquisitionTaskDataToAcquisitionTaskDataDto.Map(acquisitionTaskData);
            if (possibleError != null)
            {
                var executionErrorDto = KnownExecutionErrorDtoMapper.FromException(possibleError);
                return new AcquirePackageFailedEvent(message.ProcessExecutionId, message.StepExecutionId, message.PackageAcquisitionSinglePackageExecutionId, executionErrorDto, acquisitionTaskDataDto) ;
            }
            return new AcquirePackagesSuccessfulEvent(message.ProcessExecutionId, message.StepExecutionId, message.PackageAcquisitionSinglePackageExecutionId, acquisitionTaskDataDto);
        }
    }
}
