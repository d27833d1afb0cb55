/*
 * Positional record that bundles the identifiers, services and settings a machine retention step
 * execution draws on: process, step and server task IDs, a correlation ID, logging and clock
 * services, two retention cleaners, read models for targets and configuration, and feature
 * toggles.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Configuration;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using NodaTime;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

/// <summary>
/// As a positional record it gets value equality and with-expressions, so a copy with one
/// dependency swapped can be made without restating the others.
/// </summary>
public record MachineRetentionExecutionProps(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    BaseTagTesterFactory TagTesterFactory,
    ITaskLogFactory TaskLogFactory,
    ITransientErrorDetectedHandler TransientErrorDetectedHandler,
    IClock Clock,
    ExecutionPlan ExecutionPlan,
    IGuidanceState GuidanceState,
    ServerTaskId ServerTaskId,
    CorrelationId StepCorrelationId,
    BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory,
    IRetentionPolicyCleaner RetentionPolicyCleaner,
    FROZEN_NonResilientRetentionPolicyCleaner FrozenRetentionPolicyCleaner,
    IDeploymentTargetsReadModel DeploymentTargetsReadModel,
    ExecutionFeatureToggles ExecutionFeatureToggles,
    IConfigurationReadModel ConfigurationReadModel,
    ILogger Logger
);
