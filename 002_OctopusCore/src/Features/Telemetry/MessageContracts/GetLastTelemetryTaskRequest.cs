/*
 * Defines a request with no fields whose paired response may hold one task resource, and marks the
 * request as system-scoped.
 */
using JetBrains.Annotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Telemetry.MessageContracts;

[MessageContract]
[UsedImplicitly]
public class GetLastTelemetryTaskRequest : IRequest<GetLastTelemetryTaskRequest, GetLastTelemetryTaskResponse>, ISystemScoped
{
}

[MessageContract]
public class GetLastTelemetryTaskResponse
{
    /// <summary>
    /// Nullable and marked optional, so a response without a task is still valid.
    /// </summary>
    [Optional]
    public TaskResource? Task { get; set; }
}
