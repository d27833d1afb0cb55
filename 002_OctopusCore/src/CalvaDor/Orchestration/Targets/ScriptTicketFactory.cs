/*
 * Builds Tentacle script tickets from a UTC timestamp to the second, the task id without its
 * ServerTasks- prefix, and a process-wide counter.
 */
using System;
using System.Threading;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets;

public static class ScriptTicketFactory
{
    static long nextTaskId;
    public static ScriptTicket Create(string serverTaskId)
    {
        serverTaskId = serverTaskId?.Replace("ServerTasks-", string.Empty);
        // Interlocked.Increment keeps calls in the same second distinct, and a null id gives an
        // empty middle segment.
        return new ScriptTicket($"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{serverTaskId}-{Interlocked.Increment(ref nextTaskId)}");
    }
}
