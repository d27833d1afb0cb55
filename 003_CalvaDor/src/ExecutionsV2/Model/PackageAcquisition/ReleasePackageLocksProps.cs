/*
 * Bundles, as one immutable record, everything needed to release package locks for a step. This
 * covers the plan, planner and step; logging, strategy and task context; the per-machine
 * executions; and the step and process execution ids.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.ReleasePackageLocks;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public record ReleasePackageLocksProps(
    ExecutionPlan ExecutionPlan,
    BaseExecutionPlanner Planner,
    PlannedStep Step,
    ITaskLogFactory TaskLogFactory,
    IReleasePackageLocksStrategy ReleasePackageLocksStrategy,
    ITaskContext TaskContext,
    List<ReleasePackageLockMachineExecution> MachinePlanExecutions,
    StepExecutionId StepExecutionId,
    ProcessExecutionId ProcessExecutionId);
