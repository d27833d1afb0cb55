namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

/// <summary>
/// Names for the safety-net features that compatibility rules can attach to their findings, so log
/// events and telemetry can be grouped by which safety net fired.
/// </summary>
public static class EEPSSafetyNets
{
    /// <summary>
    /// Each value string is the identifier that shows up in the Features log property; renaming one
    /// changes what existing queries match.
    /// </summary>
    public static readonly EEPSFeature SafetyNetsPerformance = new("safety-nets.performance");

    public static readonly EEPSFeature SafetyNetsTentacleScriptServiceV1 = new("safety-nets.tentacle-script-service-v1");

    // This safety net is to check if a process task's task cap is too high
    public static readonly EEPSFeature SafetyNetsHighTaskCap = new("safety-nets.high-task-cap");

    // This safety net is to count if the execution has a high number of deployment targets in a step.
    public static readonly EEPSFeature SafetyNetsHighTargetCount = new("safety-nets.high-target-count");

    // This safety net is to count if the execution has a high max target parallelism in a step.
    public static readonly EEPSFeature SafetyNetsHighMaxParallelism = new("safety-nets.high-max-parallelism");

    // This safety net is to count if the execution has a high number of variables in the process.
    public static readonly EEPSFeature SafetyNetsHighVariableCount = new("safety-nets.high-variable-count");

    // This safety net is to count if the instance has access to the Insights feature (named from its rule, EnterpriseLicenseV2PipelineCompatibilityRule).
    public static readonly EEPSFeature SafetyNetsEnterpriseInsightsFeature = new("safety-nets.enterprise-insights-feature");
}
