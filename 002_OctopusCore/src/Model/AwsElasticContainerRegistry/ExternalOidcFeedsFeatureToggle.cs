/*
 * Declares an instance feature toggle for external OIDC feeds that defaults to on, with its
 * removal deadline and owner given as overrides.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.AwsElasticContainerRegistry;

public class ExternalOidcFeedsFeatureToggle : InstanceFeatureToggle
{
    public ExternalOidcFeedsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);

    public override string Owner => "Fire and Motion Team";

    public override bool DefaultValue => true;
}
