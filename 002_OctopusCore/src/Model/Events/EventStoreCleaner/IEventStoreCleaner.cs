/*
 * Declares one synchronous Execute step that is handed a task log.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Model.Events.EventStoreCleaner;

public interface IEventStoreCleaner
{
    void Execute(ITaskLog taskLog);
}
