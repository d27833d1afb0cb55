/*
 * Collects machine health results, reports overall success and logs a summary.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.Health
{
    public interface IHealthResultRecorder
    {
        void Record(MachineHealthResult result);
        IReadOnlyCollection<MachineHealthResult> Results { get; }
        bool WasSuccessful();
        void LogSummary();
    }
}
