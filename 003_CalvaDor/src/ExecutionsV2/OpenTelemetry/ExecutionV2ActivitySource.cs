/*
 * Shared ActivitySource for ExecutionsV2 tracing, versioned with its assembly's informational
 * version.
 */
using System.Diagnostics;
using Octopus.Core.Versioning;

namespace CalvaDor.ExecutionsV2.OpenTelemetry;

public class ExecutionV2ActivitySource
{
    public static readonly ActivitySource Source =
        new(name: "Octopus.ExecutionsV2", version: typeof(ExecutionV2ActivitySource).Assembly.GetInformationalVersion());
}
