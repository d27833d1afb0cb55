/*
 * Builds a Calamari command from a CalamariExecutionParameters value. It starts a command for the
 * parameters' flavour and command name, adds every argument and then every extra variable, and
 * maps the script isolation level. It then sets the isolation mutex name and returns the same
 * builder so callers can keep configuring it.
 */
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;

public static class ActionHandlerContextExtensionMethods
{
    public static ICalamariCommandBuilder CalamariCommand(this IActionHandlerContext context, CalamariExecutionParameters executionParameters)
    {
        // The two-argument call differs in signature from this extension, so it is not a recursive
        // call.
        var commandContext = context.CalamariCommand(executionParameters.CalamariFlavour, executionParameters.CalamariCommand);

        foreach (var arg in executionParameters.CalamariArguments)
        {
            commandContext.WithArgument(arg.Name, arg.Value);
        }

        foreach (var arg in executionParameters.ExtraVariables)
        {
            commandContext.WithVariable(arg.Name, arg.Value, arg.IsSensitive);
        }

        // Only NoIsolation and FullIsolation are mapped, to None and Exclusive. Any other value
        // throws NotImplementedException, so a new isolation level needs a case here before
        // parameters carrying it can be turned into a command.
        commandContext.WithIsolation(executionParameters.ScriptIsolationLevel switch
        {
            ScriptIsolationLevel.NoIsolation => ExecutionIsolation.None,
            ScriptIsolationLevel.FullIsolation => ExecutionIsolation.Exclusive,
            _ => throw new NotImplementedException($"Unknown script isolation level: {executionParameters.ScriptIsolationLevel}")
        });
        commandContext.WithIsolationName(executionParameters.IsolationMutexName);

        return commandContext;
    }
}
