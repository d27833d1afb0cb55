/*
 * Defines a per-instance feature toggle that lets metrics be read without authentication on all
 * listening ports; its description says it requires ListenPrometheusEndpointApi to be True.
 */
using NodaTime;
using Octopus.FeatureToggles;
using Octopus.FeatureToggles.Repository;

namespace CalvaDor.Web.Configuration
{
    [FeatureToggleAlwaysOn(nameof(AllowAnonymousMetricsFeatureToggle), "3.24.0")]
    [FeatureToggleName("Allow anonymous metrics", "Allows metrics to be retrieved without authentication. Applies to all listening ports.")]
    [FeatureToggleDescription("Allows metrics to be retrieved without authentication. In order to use this feature, ListenPrometheusEndpointApi must be set to True")]
    public class AllowAnonymousMetricsFeatureToggle : InstanceFeatureToggle
    {
        public AllowAnonymousMetricsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Backend Foundations Team";
        /// <summary>
        /// Instant.MaxValue leaves no removal deadline. There is no DefaultValue override here, so
        /// the base class default applies.
        /// </summary>
        public override Instant ToBeRemovedBy => Instant.MaxValue;
    }
}
