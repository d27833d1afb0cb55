using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NodaTime;
using NServiceBus;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

/// <summary>
/// Resumes a paused process execution. The tags and worker pools replace the execution's own, and
/// the interruptions are merged with those it already holds.
/// </summary>
public record ResumeExecutionCommand(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    SpaceId SpaceId,
    Instant ResumeTime,
    IReadOnlyCollection<TenantTag> Tags,
    IReadOnlyCollection<WorkerPoolDto> WorkerPoolArguments,
    IReadOnlyCollection<ExecutionsInterruptionDto> Interruptions) : ICommand, IHaveProcessExecutionId;
