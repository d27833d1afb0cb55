/*
 * Turns a rule's message template and its arguments into a V2CompatibilityRuleEvaluationEvent. The
 * two public overloads, for RuleInformation and IncompatibilityReason, only pass the template and
 * arguments to the private ToEvent. That method binds them with Serilog, renders the message text,
 * and records each bound property as a string next to the rule's name.
 */
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;
using Serilog;
using Serilog.Events;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public static class ProcessExecutionCompatibilityDetectionRanEventExtensionMethods
{
    public static V2CompatibilityRuleEvaluationEvent ToEvent(this RuleInformation ruleInformation, ILogger logger, IV2PipelineCompatibilityRule rule)
    {
        return ToEvent(ruleInformation.MessageTemplate, ruleInformation.Arguments, logger, rule);
    }

    public static V2CompatibilityRuleEvaluationEvent ToEvent(this IncompatibilityReason incompatibilityReason, ILogger logger,
        IV2PipelineCompatibilityRule rule)
    {
        return ToEvent(incompatibilityReason.MessageTemplate, incompatibilityReason.Arguments, logger, rule);
    }
        
    static V2CompatibilityRuleEvaluationEvent ToEvent(string messageTemplate, object[] arguments, ILogger logger,
        IV2PipelineCompatibilityRule rule)
    {
        logger.BindMessageTemplate(messageTemplate, arguments, out var parsedTemplate, out var properties);
        // BindMessageTemplate can leave the properties null when binding fails; substituting an
        // empty list then yields empty dictionaries instead of an exception.
        var safeProperties = (properties != null ? properties.ToList() : new List<LogEventProperty>());
        var keyValues = safeProperties.ToDictionary(x => x.Name, x => x.Value);
        var messageText = parsedTemplate?.Render(keyValues.AsReadOnly());
        var templateProperties = safeProperties.ToDictionary(x => x.Name, x => x.Value.ToString());

        return new V2CompatibilityRuleEvaluationEvent(messageText, rule.RuleName(), templateProperties);
    }
}
