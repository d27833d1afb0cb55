namespace CalvaDor.Infrastructure.OpenTelemetry;

/// <summary>
/// Provides constants for all above meter names defined.
/// </summary>
public static class MeterNames
{
    /// <summary>
    /// Defines octopus meter name.
    /// </summary>
    public const string CalvaDor = "CalvaDor";

    /// <summary>
    /// Defines NServiceBus.Core.Pipeline.Incoming meter name.
    /// </summary>
    public const string NServiceBusIncomingPipeline = "NServiceBus.Core.Pipeline.Incoming";

    /// <summary>
    /// <see href="https://learn.microsoft.com/semantic-kernel/concepts/enterprise-readiness/observability/telemetry-with-meters">Defines Semantic Kernel meter names.</see>
    /// </summary>
    public const string SemanticKernel = "Microsoft.SemanticKernel*";
}
