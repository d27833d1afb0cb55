using System;
using System.Reflection;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

/// <summary>
/// Holds the bundled zstd dictionary used to compress OTLP/JSON trace files. The dictionary
/// is embedded in this assembly as a manifest resource.
/// </summary>
public static class OtlpJsonFileExporterZstdDictionary
{
    /// <summary>
    /// Must match the embedded resource's manifest name, which is built from the default namespace
    /// and the file name.
    /// </summary>
    const string ResourceName = "Octopus.Core.octopus-traces.zstdict";

    public static byte[] Value
    {
        // Every read loads a fresh copy from the resource, so callers may change the returned
        // array; callers that read it often should cache it.
        get
        {
            var stream = typeof(OtlpJsonFileExporterZstdDictionary).Assembly
                    .GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException($"Missing resource \"{ResourceName}\"");

            // Assumes the resource stream is seekable and reports its full Length.
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
