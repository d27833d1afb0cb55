/*
 * Controls access to the system-wide trace file export configuration. A feature toggle, read
 * whenever the restriction is configured, chooses between access for system administrators only
 * and no restriction at all.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Model.Configuration.OpenTelemetry;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class OpenTelemetryTraceFileExportConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<OpenTelemetryTraceFileExportConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<OpenTelemetryTraceFileExportConfiguration, string> restrictionBuilder)
    {
        var featureToggle = new OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle();
        // With the toggle off, access stays limited to system administrators. Unrestricted access
        // applies only when the toggle is on.
        if (!featureToggle.IsEnabled) return restrictionBuilder.SystemAdministratorsOnly();

        return restrictionBuilder.NoRestrictions();
    }
}
