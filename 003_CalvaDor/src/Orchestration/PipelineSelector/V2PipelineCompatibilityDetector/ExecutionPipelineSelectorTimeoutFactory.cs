/*
 * Supplies the pipeline selector's time limit in whole seconds, read lazily once from an
 * environment variable and defaulting to 1 when none is read.
 */
using System;
using System.Diagnostics;
using Octopus.Core;
using Octopus.Core.Properties;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

public static class ExecutionPipelineSelectorTimeoutFactory
{
    public const string EEPSTimeoutEnvVar = "OCTOPUS__Feature__EEPS_PipelineSelector_TimeoutS";
    private static Lazy<TimeSpan> Timeout = new(() => TimeSpan.FromSeconds(EnvironmentVariables.TryGet<int>(EEPSTimeoutEnvVar) ?? 1));
    private static TimeSpan DebugMinTimeSpan = TimeSpan.FromMinutes(3);

    public static TimeSpan TimeoutForPipelineSelectorExecution()
    {
        // With a debugger attached, a 5-second setting becomes 3 minutes, while 600 seconds stays.
        if (Debugger.IsAttached && DebugMinTimeSpan > Timeout.Value)
            return DebugMinTimeSpan;
        return Timeout.Value;
    }
}
