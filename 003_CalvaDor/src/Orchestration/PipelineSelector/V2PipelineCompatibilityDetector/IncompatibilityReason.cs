using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Infrastructure.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

/// <summary>
/// One reason a rule gives for sending a task away from the V2 pipeline, kept as a Serilog template
/// plus arguments so it can be logged structurally rather than pre-formatted.
/// </summary>
public class IncompatibilityReason
{
    public IncompatibilityReason(EEPSFeature[] features, string messageTemplate, object[] arguments)
    {
        MessageTemplate = messageTemplate;
        // Features are sorted so the same set always logs in the same order regardless of how the
        // rule built it.
        Features = features.Order().ToArray();
        Arguments = arguments;
    }

    public EEPSFeature[] Features { get; }
    public object[] Arguments { get; }
    public readonly string MessageTemplate;

    /// <summary>
    /// The attribute lets Serilog analyzers check the template against the arguments at call sites.
    /// </summary>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create<T>(string messageTemplate, T propertyValue) => Create(messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this incompatibility reason</param>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    /// <param name="propertyValue">message properties</param>
    /// <typeparam name="T">type of the message properties</typeparam>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create<T>(EEPSFeature feature, string messageTemplate, T propertyValue) => Create(feature, messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="feature">the features that triggered this incompatibility reason</param>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    /// <param name="propertyValue">message properties</param>
    /// <typeparam name="T">type of the message properties</typeparam>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create<T>(IEnumerable<EEPSFeature> feature, string messageTemplate, T propertyValue) => Create(feature, messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create(string messageTemplate, params object[] propertyValues) => new(Array.Empty<EEPSFeature>(), messageTemplate, propertyValues ?? Array.Empty<object>());

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this incompatibility reason</param>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create(EEPSFeature feature, string messageTemplate, params object[] propertyValues) => new([feature], messageTemplate, propertyValues ?? Array.Empty<object>());

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="feature">the features that triggered this incompatibility reason</param>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create(IEnumerable<EEPSFeature> feature, string messageTemplate, params object[] propertyValues) => new(feature.ToArray(), messageTemplate, propertyValues ?? []);

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create(string messageTemplate) => new(Array.Empty<EEPSFeature>(), messageTemplate, []);

    /// <summary>
    /// Create a new instance of <see cref="IncompatibilityReason"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this incompatibility reason</param>
    /// <param name="messageTemplate">the Serilog message template associated with the IncompatibilityReason</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static IncompatibilityReason Create(EEPSFeature feature, string messageTemplate) => new([feature], messageTemplate, []);

    /// <summary>
    /// Logs this reason prefixed with the rule name; the rule name becomes the first positional
    /// argument, so the template's own holes shift by one.
    /// </summary>
    public void LogTo(ILogger logger, LogEventLevel level, IV2PipelineCompatibilityRule rule)
    {
        // The rule name must come first because the prefix template's {ExecV2CompatabilityRule} is
        // its first hole; with two arguments of its own, the array has three entries.
        var arguments = new object[] { rule.RuleName() }.Concat(Arguments).ToArray();

        // The raw template is attached as a property so events can be grouped by reason regardless
        // of argument values.
        logger = logger.ForContext("IncompatibilityReasonTemplate", MessageTemplate)
            .ForContextIfNotEmpty("Features", Features);
        // The template is built by concatenation, so the prefix and MessageTemplate share one
        // argument list in order.
        logger.Write(level, "Rule {ExecV2CompatabilityRule} found Task is incompatible with the V2 pipeline because: " + MessageTemplate, arguments);
    }
}
