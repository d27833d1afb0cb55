/*
 * Turns acquisition requests into bus messages rather than doing the work in-process. SendPackage
 * snapshots the package and Git mementos from the props and bundles them with the mapped task
 * plan, ids and cache policy into an AcquirePackageSideEffect. DownloadDependenciesToOctopusCache
 * wraps the dependency identities in a DownloadDependenciesToOctopusCacheSideEffect, the message
 * type handled by DownloadDependenciesToOctopusCacheSideEffectHandler. Both return an Executing
 * outcome that carries the message, so the result has to come back later as an event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    public class EventBasedSinglePackageAcquisitionStrategy : ISinglePackageAcquisitionStrategy
    {
        public async Task<ExecutionOutcome> SendPackage(
            PackageAcquisitionSinglePackageTransientAndGuidanceProps props,
            IExecutionCancellation executionCancellation,
            PlannedV2<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
            PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId
        )
        {
            using var unused = ExecutionsActivitySources.Packages.StartActivity("EventBasedSinglePackageAcquisitionStrategy.SendPackage");

            // The snapshot copies what the memento holds at send time; entries recorded afterwards
            // are not in the message.
            var packageMementoDto = MapFromPackageResourceIdentityDictionaryToPackageMementoItemDto.Map(
                await props.PackageMemento.Snapshot(executionCancellation.OperationCancellationToken));

            var gitResourceMementoDto = MapFromGitResourceIdentityDictionaryToGitResourceMementoDto.Map(
                await props.GitResourceMemento.Snapshot(executionCancellation.OperationCancellationToken));

            var acquirePackageSideEffect = new AcquirePackageSideEffect(
                MapFromAcquisitionTaskPlanToAcquisitionTaskPlanDto.Map(plannedAcquisitionTaskPlan.WorkItem),
                plannedAcquisitionTaskPlan.CorrelationId,
                props.ProcessExecutionId,
                props.StepExecutionId,
                props.Step.LogContext.CorrelationId,
                props.ExecutionPlan.ModellingExecutionId,
                packageAcquisitionSinglePackageExecutionId,
                MapFromPackageCachePolicyToPackageCachePolicyDto.Map(props.PackageCachePolicy),
                packageMementoDto,
                gitResourceMementoDto);
            // Executing rather than Complete: the outcome carries the side effect, and the
            // acquisition itself happens wherever that message is handled.
            return ExecutionOutcome.Executing().WithMessages(acquirePackageSideEffect);
        }

        public async Task<ExecutionOutcome> DownloadDependenciesToOctopusCache(
            PackageCachePolicy packageCachePolicy,
            Server.Extensibility.HostServices.Diagnostics.ITaskLogFactory taskLogFactory,
            ILogger logger,
            ProcessExecutionId processExecutionId,
            StepExecutionId stepExecutionId,
            CalvaDor.MessageContracts.Diagnostics.CorrelationId correlationId,
            ModellingExecutionId modellingExecutionId,
            Octopus.Core.Packages.DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
            Octopus.Core.Packages.DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
            IReadOnlyCollection<DependencyIdentity> dependencyIdentities,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // With no dependencies nothing is sent and the step completes at once, so no handler
            // round trip is needed.
            if (dependencyIdentities.Count == 0)
            {
                return ExecutionOutcome.Complete();
            }

            // Mapped identities that come back null are dropped, so three identities with one
            // unmappable become a message with two. If every identity maps to null, the message
            // still goes out with an empty list.
            var downloadDependenciesSideEffect = new DownloadDependenciesToOctopusCacheSideEffect(
                    dependencyIdentities
                        .Select(MapFromDependencyIdentityToDependencyIdentityDto.Map)
                        .Where(x => x != null)
                        .Select(x => x!)
                        .ToList(),
                    processExecutionId,
                    stepExecutionId,
                    correlationId,
                    modellingExecutionId,
                    MapFromPackageCachePolicyToPackageCachePolicyDto.Map(packageCachePolicy)
                );
            return ExecutionOutcome.Executing().WithMessages(downloadDependenciesSideEffect);
        }
    }
}
