using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NodaTime;
using NServiceBus;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// Starts a process execution for a server task: everything the executions endpoint needs to plan
/// and run it travels in the message (the execution, its process, environment, connectivity policy,
/// tenant, frozen manifest variables, the space's worker pools, all tags and the task's
/// interruptions so far). The trace and span ids are hex strings that continue the server task's
/// trace.
/// </summary>
public record StartExecutionCommand(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    string ServerTaskDescription,
    CorrelationId ServerTaskCorrelationId,
    Instant StartTime,
    IReadOnlyCollection<TenantTag> Tags,
    ExecutionDto ExecutionDto,
    ExecutionProcessDto ExecutionProcessDto,
    ExecutionEnvironmentDto ExecutionEnvironmentDto,
    DeploymentConnectivityPolicyDto DeploymentConnectivityPolicyDto,
    TenantTags? TenantTags,
    string? TenantName,
    VariableCollection ManifestVariables,
    IReadOnlyCollection<WorkerPoolDto> WorkerPoolArguments,
    string ActivityTraceId,
    string ActivitySpanId,
    IReadOnlyCollection<ExecutionsInterruptionDto> Interruptions,
    string SpaceName,
    string ProjectName) : ICommand, IHaveProcessExecutionId;
