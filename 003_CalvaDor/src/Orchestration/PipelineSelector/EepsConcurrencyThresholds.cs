/*
 * Holds shared default limits for target count and variable count as compile-time constants.
 */
namespace CalvaDor.Orchestration.PipelineSelector;

public class EepsConcurrencyThresholds
{
    public const int DefaultTargetCountThreshold = 100;
    public const int DefaultVariableCountThreshold = 2000;
}
