// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Logging;

/// <summary>
/// The logging settings, bound from the configuration section "OCTOPUS" (in environment variables
/// OCTOPUS__Logging__...). Every sink that needs a destination is wired up only when it has one.
/// </summary>
public class OctopusLoggingOptions
{
    public const string Section = "OCTOPUS";

    public LoggingOptions Logging { get; set; } = new();
}

public class LoggingOptions
{
    /// <summary>Where Serilog's self-log goes (standard error when unset).</summary>
    public string? SelfLogPath { get; set; }

    /// <summary>"true" turns Serilog's self-log on.</summary>
    public string? EnableSelfLog { get; set; }

    public SeqOptions Seq { get; set; } = new();

    public SplunkOptions Splunk { get; set; } = new();

    public SumoLogicOptions SumoLogic { get; set; } = new();

    /// <summary>"true" sends the log to the OpenTelemetry logs endpoint (OTEL_EXPORTER_OTLP_LOGS_ENDPOINT or OTEL_EXPORTER_OTLP_ENDPOINT).</summary>
    public string? OpenTelemetry { get; set; }
}

public class SeqOptions
{
    public string? ServerUrl { get; set; }
    public string? ApiKey { get; set; }
}

public class SplunkOptions
{
    public string? Host { get; set; }
    public string? Token { get; set; }
}

public class SumoLogicOptions
{
    public string? Endpoint { get; set; }
}
