/*
 * Declares an instance-level feature toggle, built from an instance toggle source, that is on by
 * default and carries an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Projects
{
    // ReSharper disable once UnusedMember.Global
    public class MostRecentSuccessfulDeploymentsFeatureToggle : InstanceFeatureToggle
    {
        public MostRecentSuccessfulDeploymentsFeatureToggle(IInstanceFeatureToggleSource config)
            : base(config)
        {
        }

        public override string Owner => "Fire and Motion Team";
        /// <summary>
        /// The deadline comes from the shared significant-dates helper rather than a literal date.
        /// </summary>
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);
        public override bool DefaultValue => true;
    }
}
