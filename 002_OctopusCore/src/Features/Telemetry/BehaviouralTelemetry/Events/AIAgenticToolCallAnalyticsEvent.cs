/*
 * Records a user's AI tool call as an analytics event. The event carries the plugin and function
 * names plus one "Argument: key" property for each argument. String arguments whose key ends in
 * "Id" go through the anonymized setter.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class AIAgenticToolCallAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public AIAgenticToolCallAnalyticsEvent(UserId userId, string pluginName, string functionName, IDictionary<string, object?> arguments, DateTimeOffset time) : base("AI Agentic Tool Call", userId, time)
    {
        SetEventProperty("Plugin Name", pluginName);
        SetEventProperty("Function Name", functionName);
        
        foreach (var argument in arguments)
        {
            // The suffix test ignores case, so keys such as "projectID" or "isValid" match. A
            // non-string value under an id-like key, such as a number, is stored as plain text.
            if (argument.Key.EndsWith("Id", StringComparison.OrdinalIgnoreCase) && argument.Value is string id)
            {
                SetAnonymizedEventProperty($"Argument: {argument.Key}", id);
            }
            else
            {
                // A null argument value is recorded as the literal text "null", so a null argument
                // still produces a property rather than leaving it out.
                SetEventProperty($"Argument: {argument.Key}", argument.Value?.ToString() ?? "null");
            }
        }
    }
}
