using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Infrastructure.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

/// <summary>
/// Extra findings a rule reports whether or not the task is compatible, such as counts or timings;
/// shaped like IncompatibilityReason but logged without the incompatibility prefix.
/// </summary>
public class RuleInformation
{
    public RuleInformation(EEPSFeature[] features, string messageTemplate, params object[] arguments)
    {
        MessageTemplate = messageTemplate;
        // Sorted for the same reason as in IncompatibilityReason: a stable Features order in logs.
        Features = features.Order().ToArray();
        Arguments = arguments;
    }

    public EEPSFeature[] Features { get; }
    public object[] Arguments { get; }
    public readonly string MessageTemplate;

    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create<T>(string messageTemplate, T propertyValue) => Create(messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this rule information</param>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    /// <param name="propertyValue">message properties</param>
    /// <typeparam name="T">type of the message properties</typeparam>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create<T>(EEPSFeature feature, string messageTemplate, T propertyValue) => Create(feature, messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="feature">the features that triggered this rule information</param>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    /// <param name="propertyValue">message properties</param>
    /// <typeparam name="T">type of the message properties</typeparam>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create<T>(IEnumerable<EEPSFeature> feature, string messageTemplate, T propertyValue) => Create(feature, messageTemplate, [propertyValue]);

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create(string messageTemplate, params object[] propertyValues) => new(Array.Empty<EEPSFeature>(), messageTemplate, propertyValues ?? Array.Empty<object>());

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this rule information</param>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create(EEPSFeature feature, string messageTemplate, params object[] propertyValues) => new([feature], messageTemplate, propertyValues ?? Array.Empty<object>());

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="feature">the features that triggered this rule information</param>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    /// <param name="propertyValues">message properties</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create(IEnumerable<EEPSFeature> feature, string messageTemplate, params object[] propertyValues) => new(feature.ToArray(), messageTemplate, propertyValues ?? []);

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create(string messageTemplate) => new(Array.Empty<EEPSFeature>(), messageTemplate, []);

    /// <summary>
    /// Create a new instance of <see cref="RuleInformation"/>
    /// </summary>
    /// <param name="feature">the feature that triggered this rule information</param>
    /// <param name="messageTemplate">the Serilog message template associated with the RuleInformation</param>
    [MessageTemplateFormatMethod("messageTemplate")]
    public static RuleInformation Create(EEPSFeature feature, string messageTemplate) => new([feature], messageTemplate, []);

    /// <summary>
    /// Unlike IncompatibilityReason, the rule goes in as a context property rather than a template
    /// argument, so Arguments bind to MessageTemplate unchanged.
    /// </summary>
    public void LogTo(ILogger logger, LogEventLevel level, IV2PipelineCompatibilityRule rule)
    {
        logger = logger
            .ForContext("RuleInformationTemplate", MessageTemplate)
            .ForContext("ExecV2CompatabilityRule", rule)
            .ForContextIfNotEmpty("Features", Features);
        logger.Write(level, MessageTemplate, Arguments);
    }
}
