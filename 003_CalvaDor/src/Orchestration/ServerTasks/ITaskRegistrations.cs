/*
 * Registers tasks and looks up a registration by key; the out value may be null when the lookup
 * returns false.
 */
using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.Orchestration.ServerTasks;

public interface ITaskRegistrations
{
    void RegisterTasks();

    bool TryGetValue(string key, [MaybeNullWhen(false)] out TaskRegistration value);
}
