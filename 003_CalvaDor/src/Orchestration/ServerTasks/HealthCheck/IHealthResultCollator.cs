/*
 * Accumulates machine health summaries through Add, exposes them read-only, and reports overall
 * success.
 */
using System.Collections.Generic;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthResultCollator
    {
        IReadOnlyCollection<IMachineHealthSummary> Results { get; }
        void Add(IMachineHealthSummary result);
        bool WasSuccessful();
    }
}
