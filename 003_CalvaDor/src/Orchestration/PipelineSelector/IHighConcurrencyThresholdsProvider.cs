/*
 * Supplies three integer thresholds: task cap, target count and variable count.
 */
namespace CalvaDor.Orchestration.PipelineSelector;

public interface IHighConcurrencyThresholdsProvider
{
    int GetTaskCapThreshold();

    int GetTargetCountThreshold();
    
    int GetVariableCountThreshold();
}
