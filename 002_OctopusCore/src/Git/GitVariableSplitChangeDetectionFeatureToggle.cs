/*
 * Defines a feature toggle, read from the supplied source, that stays off unless switched on and
 * carries the owner, slug and removal date the toggle framework expects.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git
{
    public class GitVariableSplitChangeDetectionFeatureToggle : OctopusFeatureToggle
    {
        /// <summary>
        /// The constructor does nothing beyond handing the source to the base class.
        /// </summary>
        public GitVariableSplitChangeDetectionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override string Slug => "git-variable-split-change-detection";

        /// <summary>
        /// Enables support for splitting variable changes out on PRs.
        /// </summary>
        public override bool DefaultValue => false;
    }
}
