using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public static class ArgumentExtensions
    {
        public static string ToPowerShellString(this IReadOnlyCollection<Argument> arguments)
        {
            // Handle empty arguments (that is those with a Value of empty when provided as a PropertyValuePair)
            // caused by customer work around (converting null to empty)
            // while maintaining argument name has a value.
            var argumentStrings = arguments
                .Where(a => a.Value.None() || !string.IsNullOrEmpty(a.Value.Value)) // Note, we explicitly want not `Maybe.Some("")`
                .Select(a => $"-{a.Name} {a.Value.SelectValueOrDefault(v => v.EscapeAndQuoteForPowerShellCommandLineArgument())}");
            // Entries are joined by single spaces, so an empty collection gives an empty string.
            return string.Join(" ", argumentStrings);
        }
        
        public static string ToBashString(this IReadOnlyCollection<Argument> arguments)
        {
            // Handle empty arguments (that is those with a Value of empty when provided as a PropertyValuePair)
            // caused by customer work around (converting null to empty)
            // while maintaining argument name has a value.
            var argumentStrings = arguments
                .Where(a => a.Value.None() || !string.IsNullOrEmpty(a.Value.Value)) // Note, we explicitly want not `Maybe.Some("")`
                .Select(a => $"-{a.Name} {a.Value.SelectValueOrDefault(v => v.EscapeAndQuoteForBash())}");
            return string.Join(" ", argumentStrings);
        }
    }
}
