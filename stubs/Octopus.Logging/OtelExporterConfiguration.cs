// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
using System.Net;

namespace Octopus.Logging;

/// <summary>
/// Where one OpenTelemetry signal (traces, metrics, logs) is exported to, read from the standard
/// OTEL_EXPORTER_OTLP_* environment variables: the signal's own endpoint is used as given, the
/// general endpoint gets the signal's path (v1/traces ...) appended.
/// </summary>
public class OtelExporterConfiguration
{
    public OtelExporterConfiguration(string endpoint, OtelExporterHeaders? headers)
    {
        Endpoint = endpoint;
        Headers = headers;
    }

    public string Endpoint { get; }

    /// <summary>Null when no headers are configured.</summary>
    public OtelExporterHeaders? Headers { get; }

    /// <summary>Null when no endpoint is configured for traces.</summary>
    public static OtelExporterConfiguration? ReadTracesConfigurationFromEnvironment() => Read("TRACES", "v1/traces");

    /// <summary>Null when no endpoint is configured for metrics.</summary>
    public static OtelExporterConfiguration? ReadMetricsConfigurationFromEnvironment() => Read("METRICS", "v1/metrics");

    /// <summary>Null when no endpoint is configured for logs.</summary>
    public static OtelExporterConfiguration? ReadLogsConfigurationFromEnvironment() => Read("LOGS", "v1/logs");

    static OtelExporterConfiguration? Read(string signal, string signalPath)
    {
        var endpoint = Environment.GetEnvironmentVariable($"OTEL_EXPORTER_OTLP_{signal}_ENDPOINT");
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            var baseEndpoint = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT");
            if (string.IsNullOrWhiteSpace(baseEndpoint))
                return null;
            endpoint = baseEndpoint.TrimEnd('/') + "/" + signalPath;
        }

        var headers = Environment.GetEnvironmentVariable($"OTEL_EXPORTER_OTLP_{signal}_HEADERS");
        if (string.IsNullOrWhiteSpace(headers))
            headers = Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_HEADERS");

        return new OtelExporterConfiguration(endpoint.Trim(), string.IsNullOrWhiteSpace(headers) ? null : new OtelExporterHeaders(headers));
    }
}

/// <summary>The exporter headers as the environment gives them: "key1=value1,key2=value2", values URL-encoded.</summary>
public class OtelExporterHeaders
{
    public OtelExporterHeaders(string originalEnvironmentVariableValue)
    {
        OriginalEnvironmentVariableValue = originalEnvironmentVariableValue;
    }

    public string OriginalEnvironmentVariableValue { get; }

    public IEnumerable<KeyValuePair<string, string>> GetValues()
    {
        foreach (var pair in OriginalEnvironmentVariableValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = pair.IndexOf('=');
            if (separator <= 0)
                continue;
            yield return new KeyValuePair<string, string>(
                WebUtility.UrlDecode(pair[..separator].Trim()),
                WebUtility.UrlDecode(pair[(separator + 1)..].Trim()));
        }
    }
}
