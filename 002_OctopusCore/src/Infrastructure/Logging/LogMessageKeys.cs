/*
 * Catalogue of named log message keys. Each key wraps a case-sensitive string, and
 * LoggerExtensionMethods.WithTheAbilityToEnableMonitoringFor attaches one to a logger under the
 * property named by MessageKeyPropertyName. Log events tagged this way carry that key's string as
 * the property value.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Infrastructure.Logging;

/// <summary>
/// Known log categories
/// </summary>
public class LogMessageKeys
{
    /// <summary>
    /// Serilog property name used by WithTheAbilityToEnableMonitoringFor.
    /// </summary>
    public const string MessageKeyPropertyName = "MessageKey";

    /// <summary>
    /// Keys built with nameof carry their field name as their value, so renaming such a field also
    /// changes the logged key string.
    /// </summary>
    public static readonly LogMessageKey ServerTaskQueuedDuration = new(nameof(ServerTaskQueuedDuration));
    public static readonly LogMessageKey ServerTaskCompletionStatistics = new(nameof(ServerTaskCompletionStatistics));
    public static LogMessageKey ServerTaskCompletionStepStatistics = new(nameof(ServerTaskCompletionStepStatistics));
    public static readonly LogMessageKey ProcessExecutionCompletionStatistics = new(nameof(ProcessExecutionCompletionStatistics));
    public static LogMessageKey ProcessExecutionCompletionStepStatistics = new(nameof(ProcessExecutionCompletionStepStatistics));

    // Executions pipeline logs
    public static readonly LogMessageKey PipelineSelectorExecutionDuration = new(nameof(PipelineSelectorExecutionDuration));
    public static readonly LogMessageKey ExecutionAnomalyDetectorRule = new(nameof(ExecutionAnomalyDetectorRule));
    public static readonly LogMessageKey ExecutionAnomalyDetectorOutcome = new(nameof(ExecutionAnomalyDetectorOutcome));
    public static readonly LogMessageKey ExecutionPipelineSelectorRule = new(nameof(ExecutionPipelineSelectorRule));
    public static readonly LogMessageKey ExecutionPipelineSelectorOutcome = new(nameof(ExecutionPipelineSelectorOutcome));
    public static readonly LogMessageKey ExecutionPipelineSelectorError = new(nameof(ExecutionPipelineSelectorError));
    public static readonly LogMessageKey ExecutionAnomalyDetectorError = new(nameof(ExecutionAnomalyDetectorError));
    public static readonly LogMessageKey ExecutionAnomalyDetectorRuleAdditionalInformation = new(nameof(ExecutionAnomalyDetectorRuleAdditionalInformation));
    public static readonly LogMessageKey ExecutionPipelineSelectorAdditionalInformation = new(nameof(ExecutionPipelineSelectorAdditionalInformation));

    public static readonly LogMessageKey ServerTaskCancellingTimeout = new(nameof(ServerTaskCancellingTimeout));
    public static readonly LogMessageKey ServiceBusProcessing = new(nameof(ServiceBusProcessing));
    
    public static readonly LogMessageKey ProcessExecutionUnresponsive = new(nameof(ProcessExecutionUnresponsive));
    /// <summary>
    /// The value differs from the field name, so anything matching on the string must use
    /// "UnresponsiveProcessExecutionTimeoutHandled".
    /// </summary>
    public static readonly LogMessageKey ProcessExecutionTimeoutHandled = new("UnresponsiveProcessExecutionTimeoutHandled");
    
    public static readonly LogMessageKey TlsProtocolVersionInfo = new(nameof(TlsProtocolVersionInfo));

    public static LogMessageKey HalibutRedisPRQError = new(nameof(HalibutRedisPRQError));
    public static LogMessageKey HalibutRedisPRQPotentialError = new(nameof(HalibutRedisPRQPotentialError));
    public static LogMessageKey HalibutRedisPRQInformation = new(nameof(HalibutRedisPRQInformation));

    /// <summary>
    /// The value's casing differs from the field name, and because the comparison is
    /// case-sensitive, "DatabusRetention" would not match this key.
    /// </summary>
    public static LogMessageKey DatabusRetention = new("DataBusRetention");

    public static LogMessageKey LongRunningMessageHandler = new("LongRunningMessageHandler");
}

/// <summary>
/// An uncategorised message key with ability to enable logging on it
/// In the UI the message key name appears on a dropdown in the log controls
/// </summary>
public class LogMessageKey : CaseSensitiveStringTinyType
{
    /// <summary>
    /// The string is passed straight to the base type.
    /// </summary>
    public LogMessageKey(string value) : base(value) { }
}
