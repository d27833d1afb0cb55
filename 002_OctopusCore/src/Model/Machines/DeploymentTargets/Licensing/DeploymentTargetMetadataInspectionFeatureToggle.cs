using NodaTime;
using Octopus.FeatureToggles;
using IInstanceFeatureToggleSource = Octopus.FeatureToggles.IInstanceFeatureToggleSource;

namespace Octopus.Core.Model.Machines.DeploymentTargets.Licensing
{
    //WARNING! Do not remove the following comment, this is read by Octobot
    //DO NOT USE IN PROD <param name="isEnabled">False</param>
    //WARNING! If you remove or change the method adding this toggle, you may break the build system
    public class DeploymentTargetMetadataInspectionFeatureToggle : InstanceFeatureToggle
    {
        /// <summary>
        /// The toggle source is passed straight to the base class, which owns how the enabled state
        /// is read.
        /// </summary>
        public DeploymentTargetMetadataInspectionFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Jordan Lee";

        /// <summary>
        /// Instant.MinValue is already in the past, so any check comparing the removal date against
        /// the current time treats this toggle as overdue.
        /// </summary>
        public override Instant ToBeRemovedBy => Instant.MinValue;
    }
}
