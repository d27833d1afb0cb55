/*
 * Declares four named tracing sources for executions, package handling, process execution and
 * unresponsive executions, shared as static fields so code that starts activities and any listener
 * subscribing by name see the same sources.
 */
using System.Diagnostics;

namespace Octopus.Core.ExecutionsV2.OpenTelemetry
{
    public class ExecutionsActivitySources
    {
        public static readonly ActivitySource ExecutionsV2 = new("Octopus.ExecutionsV2");
        public static readonly ActivitySource Packages = new("Octopus.Executions.Packages");

        [System.Obsolete("This is only intended to be used via ProcessExecutionActivitySource, but is kept here for discoverability.")]
        public static readonly ActivitySource ProcessExecution = new("Octopus.ProcessExecution");
        [System.Obsolete("This is only intended to be used via UnresponsiveExecutionsActivitySource, but is kept here for discoverability.")]
        public static readonly ActivitySource Unresponsive = new("Octopus.ProcessExecution.UnresponsiveExecutions");
    }
}
