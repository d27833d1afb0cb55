/*
 * Gathers into one positional record everything needed to acquire a single package for a planned
 * deployment step: the plan, planner and step, the acquisition strategy, clock, task-log, logging
 * and transient-error services, task, space, process and step identifiers, guidance settings,
 * cache policy and two download mementos.
 */
using System.Collections.Generic;
using NodaTime;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    /// <summary>
    /// Record equality compares each member, but AcquisitionTaskPlans is a List, so it compares by
    /// reference and its contents can still change after construction. Packages and Git resources
    /// use separate mementos, keyed by PackageIdentity and GitResourceIdentity, both mapping to
    /// StoredPackage.
    /// </summary>
    public record PackageAcquisitionSinglePackageProps(
        ExecutionPlan ExecutionPlan,
        BaseExecutionPlanner Planner,
        PlannedStep Step,
        ITaskLogFactory TaskLogFactory,
        ITransientErrorDetectionExecutor TransientErrorDetectionExecutor,
        ITransientErrorDetectedHandler TransientErrorDetectedHandler,
        IClock Clock,
        ServerTaskId ServerTaskId,
        SpaceId SpaceId,
        BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
        ISinglePackageAcquisitionStrategy SinglePackageAcquisitionStrategy,
        bool GuidanceIsEnabled,
        IReadOnlyCollection<string> GuidanceRelatedDocumentIds,
        List<AcquisitionTaskPlanExecution> AcquisitionTaskPlans,
        ProcessExecutionId ProcessExecutionId,
        StepExecutionId StepExecutionId,
        PackageCachePolicy PackageCachePolicy,
        DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> PackageMemento,
        DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> GitResourceMemento,
        ILogger Logger
    );
}
