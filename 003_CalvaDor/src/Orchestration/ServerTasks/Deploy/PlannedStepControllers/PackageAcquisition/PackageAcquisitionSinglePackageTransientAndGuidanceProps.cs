/*
 * Bundles the services, identifiers, logging and cached-package state needed to acquire one
 * package for a planned step. Implementing both props interfaces lets a single instance be handed
 * to transient-error detection and to guidance handling, so both read the same plan, step, task
 * log correlation and callbacks.
 */
using System;
using System.Collections.Generic;
using NodaTime;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

/// <summary>
/// As a positional record, every member is an init-only property set once through the constructor,
/// and equality compares these values. Package and Git resource lookups keep separate mementos,
/// keyed by their own identity types, but share the stored-package type.
/// </summary>
public record PackageAcquisitionSinglePackageTransientAndGuidanceProps(
    ExecutionPlan ExecutionPlan,
    BaseExecutionPlanner Planner,
    PlannedStep Step,
    ITaskLogFactory TaskLogFactory,
    ITransientErrorDetectionExecutor TransientErrorDetectionExecutor,
    ITransientErrorDetectedHandler TransientErrorDetectedHandler,
    IClock Clock,
    List<AcquisitionTaskPlanExecution> AcquisitionTaskPlans,
    CorrelationId TaskLogForActionAndTargetCorrelationId,
    ExecutionsDeploymentTarget DeploymentTarget,
    ServerTaskId ServerTaskId,
    SpaceId SpaceId,
    IReadOnlyCollection<string> RelatedDocumentIds,
    bool GuidanceIsEnabled,
    Action CallbackOnExcludeGuidance,
    BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
    ISinglePackageAcquisitionStrategy SinglePackageAcquisitionStrategy,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    PackageCachePolicy PackageCachePolicy,
    Memento<PackageIdentity, StoredPackage> PackageMemento,
    Memento<GitResourceIdentity, StoredPackage> GitResourceMemento,
    ILogger Logger,
    string ActionName) : ITransientErrorDetectionExecutionProps, IGuidanceExecutionProps
{
    /// <summary>
    /// Fixed at false for every instance, whatever Step or ExecutionPlan hold.
    /// </summary>
    public bool ActionIsRequiredToRun => false;
}
