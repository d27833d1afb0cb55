/*
 * Environment-variable-only toggle that, when enabled, lets the trace file metadata handler skip
 * its SystemReport view check. It does not override DefaultValue, so its default comes from the
 * base class, and its follow-up text limits it to development and testing.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

public class OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Backend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

    public override string FollowUp =>
        """
        This is not intended for customers to make use of, and only exists to ease development. When we are no longer in
        need of this toggle for making testing on our own instances easier, we should remove this toggle entirely and
        ensure system admin permissions are always required everywhere relevant.

        When removing, remove this toggle from Octopus Cloud.
        """;
}
