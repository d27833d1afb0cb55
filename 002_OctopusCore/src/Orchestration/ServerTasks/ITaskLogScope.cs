/*
 * A scope in a task log hierarchy, holding its correlation id plus links to its parent and root
 * scopes.
 */
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.ServerTasks;

public interface ITaskLogScope
{
    CorrelationId CorrelationId { get; }
    ITaskLogScope Parent { get; }
    ITaskLogScope Root { get; }
}
