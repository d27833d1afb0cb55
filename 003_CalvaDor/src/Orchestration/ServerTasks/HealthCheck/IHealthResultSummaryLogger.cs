/*
 * Logs a summary for the given machines from the collated health results, with a message for the
 * fatal case.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthResultSummaryLogger
    {
        void LogSummary(IReadOnlyCollection<Machine> machines, IHealthResultCollator healthResultCollator, string fatalSummaryMessage);
    }
}
