/*
 * Defines a per-instance feature toggle for running health checks on cloud targets such as
 * Kubernetes and ECS; its value comes from the injected toggle source through the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;
using Octopus.FeatureToggles.Repository;

namespace CalvaDor.Schedules.Jobs.HealthCheck
{
    [FeatureToggleAlwaysOn(nameof(CloudTargetHealthCheckFeatureToggle), "2024.4.0")]
    [FeatureToggleName(
        "Cloud target health checks",
        "Health checks for cloud targets (k8s, ECS)")]
    [FeatureToggleDescription(
        "Control whether we run health checks for cloud targets (Kubernetes and ECS)")]
    public class CloudTargetHealthCheckFeatureToggle : InstanceFeatureToggle
    {
        public CloudTargetHealthCheckFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }
        
        /// <summary>
        /// Defaults to on.
        /// </summary>
        public override bool DefaultValue => true;
        public override string Owner => "Backend Foundations Team";
        /// <summary>
        /// Instant.MaxValue gives this toggle no removal deadline.
        /// </summary>
        public override Instant ToBeRemovedBy => Instant.MaxValue;
    }
}
