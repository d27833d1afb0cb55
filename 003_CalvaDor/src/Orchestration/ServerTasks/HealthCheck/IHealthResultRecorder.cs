/*
 * Collects machine health results and exposes them read-only. It also reports whether the checks
 * succeeded overall and can log a summary.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthResultRecorder
    {
        void Record(MachineHealthResult result);
        IReadOnlyCollection<MachineHealthResult> Results { get; }
        bool WasSuccessful();
        void LogSummary();
    }
}
