using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

public static class ArgumentExtensionMethods
{
    //Arguments really shouldn't know the implementations that they're going to eventually run on. This is an incomplete temporary step towards removing that behavior.
    public static string ToPowerShellString(this IReadOnlyCollection<Argument> arguments) =>
        string.Join(" ", arguments.Where(a => a.Value == null || !string.IsNullOrEmpty(a.Value))
            .Select(a =>
                $"-{a.Name} {a.Value?.EscapeAndQuoteForPowerShellCommandLineArgument()}"));

    //Arguments really shouldn't know the implementations that they're going to eventually run on. This is an incomplete temporary step towards removing that behavior.
    public static string ToBashString(this IReadOnlyCollection<Argument> arguments) =>
        string.Join(" ", arguments.Where(a => a.Value == null || !string.IsNullOrEmpty(a.Value))
            .Select(a =>
                    $"-{a.Name} {a.Value?.EscapeAndQuoteForBash()}"));
}
