/*
 * Declares a feature toggle, read from an Octopus toggle source and keyed by its slug, that is
 * enabled by default and carries an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Projects
{
    // ReSharper disable once UnusedMember.Global
    public class PackageVersionOnActionFeatureToggle : OctopusFeatureToggle
    {
        public PackageVersionOnActionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "package-version-on-action";
        public override bool DefaultValue => true;
    }
}
