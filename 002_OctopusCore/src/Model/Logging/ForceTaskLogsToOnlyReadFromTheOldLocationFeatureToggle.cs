using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Logging
{
    // WARNING! Do not remove the following comment, this is read by Octobot
    // DO NOT USE IN PROD <param name="isEnabled">False</param>
    // WARNING! If you remove or change the method adding this toggle, you may break the build system
    public class ForceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";

        /// <summary>
        /// The removal date is the end of Q4 2023 in FeatureToggleSignificantDates.
        /// </summary>
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2023);
    }
}
