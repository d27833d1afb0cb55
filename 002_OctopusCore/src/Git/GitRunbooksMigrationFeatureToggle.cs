/*
 * Defines the "git-runbooks-migration" feature toggle, resolved through the source given to the
 * base class, with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git
{
    public class GitRunbooksMigrationFeatureToggle : OctopusFeatureToggle
    {
        public GitRunbooksMigrationFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "git-runbooks-migration";
        public override bool DefaultValue => true;
    }
}
