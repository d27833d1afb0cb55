/*
 * Environment-variable-only feature toggle that defaults to on, so trace file export stays enabled
 * unless the environment turns it off. Its follow-up text keeps it as a safety net for switching
 * the feature off and asks that its frontend usages be removed along with it.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public class OpenTelemetryTraceFileExportFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Backend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

    public override bool DefaultValue => true;

    public override string FollowUp =>
        """
        This feature is ready for customers and as such the default value is true. To decide if this toggle should
        be removed, consider whether we still want it as a safety net that we can turn off in case of problems.

        When removing also remove usages of this toggle in the frontend, and remove it from Octopus Cloud.
        """;
}
