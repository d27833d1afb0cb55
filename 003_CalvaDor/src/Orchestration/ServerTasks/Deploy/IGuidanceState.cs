/*
 * Holds guidance state: a set of related document ids and a maintenance-mode flag, where setting
 * the flag also takes a task log.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IGuidanceState
{
    void SetRelatedTo(params string[] documentIds);
    IReadOnlyCollection<string> GetRelatedTo();
    void SetMaintenanceModeIsEnabled(bool isEnabled, ITaskLog taskLog);
    bool IsMaintenanceModeEnabled();
}
