/*
 * Persisted aggregate linking a server task to a process execution within a space, holding the
 * four identifiers passed to its primary constructor.
 */
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;

namespace Octopus.Core.Model.ServerTaskProcessExecutions;

public class ServerTaskProcessExecution(
    ServerTaskProcessExecutionId id,
    SpaceId spaceId,
    ServerTaskId serverTaskId,
    ProcessExecutionId processExecutionId)
    : Aggregate, IMayHaveSpace, IId<ServerTaskProcessExecutionId>, ICanBePersisted,
        IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// Each property is seeded from the matching primary-constructor parameter, and only this class
    /// or a subclass can reassign it afterwards.
    /// </summary>
    public ServerTaskProcessExecutionId Id { get; protected set; } = id;
    public SpaceId SpaceId { get; protected set; } = spaceId;
    public ServerTaskId ServerTaskId { get; protected set; } = serverTaskId;
    public ProcessExecutionId ProcessExecutionId { get; protected set; } = processExecutionId;
}
