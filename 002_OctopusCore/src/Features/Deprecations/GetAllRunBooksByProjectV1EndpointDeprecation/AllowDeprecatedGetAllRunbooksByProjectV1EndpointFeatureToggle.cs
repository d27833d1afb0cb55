/*
 * Instance-level toggle that keeps the deprecated v1 get-all-runbooks-by-project endpoint
 * available. DefaultValue is explicitly false.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.GetAllRunBooksByProjectV1EndpointDeprecation;

public class AllowDeprecatedGetAllRunbooksByProjectV1EndpointFeatureToggle : InstanceFeatureToggle
{
    public AllowDeprecatedGetAllRunbooksByProjectV1EndpointFeatureToggle(IInstanceFeatureToggleSource config)
        : base(config)
    {
    }

    public override bool DefaultValue => false;
    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
