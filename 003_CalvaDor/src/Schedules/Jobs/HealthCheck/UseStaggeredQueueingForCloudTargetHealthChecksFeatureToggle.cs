/*
 * Defines a per-instance feature toggle for staggered task queueing of cloud target health checks;
 * the base class reads it through the injected toggle source.
 */
using NodaTime;
using Octopus.FeatureToggles;
using Octopus.FeatureToggles.Repository;

namespace CalvaDor.Schedules.Jobs.HealthCheck;

[FeatureToggleAlwaysOn(nameof(UseStaggeredQueueingForCloudTargetHealthChecksFeatureToggle), "2024.4.0")]
[FeatureToggleName(
    "Use staggered queueing for cloud target health checks",
    "Use staggered queueing for health checks for cloud targets (k8s, ECS)")]
[FeatureToggleDescription(
    "Control whether we run task queueing for health checks for cloud targets (Kubernetes and ECS)")]
public class UseStaggeredQueueingForCloudTargetHealthChecksFeatureToggle : InstanceFeatureToggle
{
    public UseStaggeredQueueingForCloudTargetHealthChecksFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }
        
    /// <summary>
    /// Defaults to off, unlike the cloud target health check toggle, which defaults to on.
    /// </summary>
    public override bool DefaultValue => false;
    public override string Owner => "Executions Foundations Team";
    /// <summary>
    /// The removal deadline comes from a shared date helper rather than being left open with
    /// Instant.MaxValue.
    /// </summary>
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
}
