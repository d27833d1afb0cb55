using Octopus.Core.Properties;

namespace CalvaDor.Orchestration.PipelineSelector;

/// <summary>
/// Abstraction that handles environment variable overrides for the high concurrency thresholds, providing
/// centralized logic for retrieving the task cap threshold with override support.
/// </summary>
public class HighConcurrencyThresholdsProvider : IHighConcurrencyThresholdsProvider
{
    public const int DefaultTargetCountThreshold = 100;
    public const int DefaultTaskCapThreshold = 20;
    public const int DefaultVariableCountThreshold = 2000;

    /// <summary>
    /// Environment variable name for task cap threshold.
    /// </summary>
    public const string TaskCapThresholdEnvVar = "OCTOPUS__Feature__HighConcurrencyV2PipelineCompatibilityRule_TaskCapThreshold";

    /// <summary>
    /// The override is used only when the variable parses as an int greater than zero. For example,
    /// "50" gives 50, while "0", a negative value or an unset variable gives 20.
    /// </summary>
    public int GetTaskCapThreshold()
    {
        var envOverride = EnvironmentVariables.TryGet<int>(TaskCapThresholdEnvVar);
        return envOverride is > 0 ? envOverride.Value : DefaultTaskCapThreshold;
    }

    /// <summary>
    /// There is no environment override here. The constant is always returned.
    /// </summary>
    public int GetTargetCountThreshold()
    {
        return DefaultTargetCountThreshold;
    }

    public int GetVariableCountThreshold()
    {
        return DefaultVariableCountThreshold;
    }
}
