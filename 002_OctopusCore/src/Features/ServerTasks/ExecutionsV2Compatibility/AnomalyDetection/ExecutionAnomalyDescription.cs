/*
 * Holds one anomaly as a Serilog message template plus its property values, and writes it to a
 * logger with the detecting rule's name prepended as the first property. The Create overloads turn
 * a null params array into an empty one, so LogTo can always concatenate the arguments.
 */
using System.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection;

public class ExecutionAnomalyDescription(string messageTemplate, object[] arguments)
{
    public readonly string MessageTemplate = messageTemplate;

    public object[] Arguments { get; } = arguments;

    /// <summary>
    /// Wrapping the value in a one-element array keeps it a single argument. For example, an
    /// object[] value is passed as one property instead of being spread as the params list.
    /// </summary>
    public static ExecutionAnomalyDescription Create<T>(
        string messageTemplate, T propertyValue)
    {
        return Create(messageTemplate, [propertyValue]);
    }

    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static ExecutionAnomalyDescription Create(string messageTemplate, params object[]? propertyValues)
    {
        return new ExecutionAnomalyDescription(messageTemplate, propertyValues ?? []);
    }

    [MessageTemplateFormatMethod(nameof(messageTemplate))]
    public static ExecutionAnomalyDescription Create(string messageTemplate)
    {
        return new ExecutionAnomalyDescription(messageTemplate, []);
    }

    public void LogTo(ILogger logger, LogEventLevel level, IDetectServerTaskExecutionAnomalyRule detector)
    {
        // For example, template "Step {Step} failed" with argument "Deploy", logged by a rule
        // whose RuleName() is R, gives args [R, "Deploy"]. {AnomalyDetector} then binds to R and
        // {Step} to "Deploy".
        var args = new object[] { detector.RuleName() }.Concat(Arguments).ToArray();
        logger.Write(level, "Execution Anomaly Detector {AnomalyDetector} found Task had an anomaly occur when executed: " + MessageTemplate, args);
    }
}
