/*
 * Treats a string as holding unresolved variable syntax when it contains "#{".
 */
namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

internal static class StringExtensionMethods
{
    public static bool ContainsUnevaluatedVariables(this string value)
    {
        return value.Contains("#{");
    }
}
