/*
 * Builds the traces output path as an OpenTelemetry, then traces, subfolder of the telemetry
 * directory.
 */
namespace Octopus.Core.Features.Configuration.OpenTelemetry;

public static class OpenTelemetryTraceFileExportOutputDirectory
{
    public static string GetFromTelemetryDirectory(string telemetryDirectory)
    {
        return Path.Join(telemetryDirectory, "OpenTelemetry", "traces");
    }
}
