/*
 * Declares the "skip-precheck-script-if-possible" feature toggle with an owning team and a removal
 * deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model.Machines
{
    public class SkipPrecheckScriptIfPossibleFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Slug => "skip-precheck-script-if-possible";

        public override string Owner { get; } = "Executions Foundations Team";

        /// <summary>
        /// Overriding the default to true makes the toggle read as enabled unless its source says
        /// otherwise.
        /// </summary>
        public override bool DefaultValue => true; 

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    }
}
