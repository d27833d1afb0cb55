/*
 * Defines the session-replay feature toggle, which hands the injected toggle source to its base
 * class and is enabled by default; it also names an owner and a scheduled removal instant.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Onboarding
{
    public class SessionReplayFeatureToggle : OctopusFeatureToggle
    {
        public SessionReplayFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
        public override string Slug => "session-replay";
        public override bool DefaultValue => true;
    }
}
