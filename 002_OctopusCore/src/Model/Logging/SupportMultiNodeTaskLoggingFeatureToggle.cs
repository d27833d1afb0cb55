/*
 * Feature toggle that is enabled by default and declares its owning team and removal deadline
 * through the base toggle's overrides.
 */
using NodaTime;
using NodaTime.Extensions;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public class SupportMultiNodeTaskLoggingFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2023);
        public override bool DefaultValue => true;
    }
}
