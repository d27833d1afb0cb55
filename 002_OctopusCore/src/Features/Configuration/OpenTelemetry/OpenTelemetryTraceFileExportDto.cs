/*
 * Describes the export's state as records: Unknown carries nothing, Disabled may keep config
 * values, and Enabled always has them; the values are storage cap, retention days and output path.
 */
using System.Text.Json;

namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public abstract record OpenTelemetryTraceFileExportState
    {
        public sealed record Unknown : OpenTelemetryTraceFileExportState;

        public sealed record Disabled(OpenTelemetryTraceFileExportConfigValues? Config) : OpenTelemetryTraceFileExportState;

        public sealed record Enabled(OpenTelemetryTraceFileExportConfigValues Config) : OpenTelemetryTraceFileExportState;
    }

    public readonly record struct OpenTelemetryTraceFileExportConfigValues(
        int MaxStorageSizeMegabytes,
        int RetentionDays,
        string OutputDirectoryPath);
}
