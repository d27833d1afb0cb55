/*
 * Copies the scripts in a ScriptCollection onto a Tentacle ExecuteScriptCommandBuilder, routing
 * each syntax to the builder call that accepts it.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model
{
    public static class ExecuteScriptCommandBuilderExtensionMethods
    {
        public static void SetScript(this ExecuteScriptCommandBuilder commandBuilder, ScriptCollection scripts)
        {
            // The two checks are independent: both scripts are set when both exist, and an empty
            // collection leaves the builder unchanged.
            if (scripts.TryGetValue(ScriptSyntax.PowerShell, out var script)) commandBuilder.WithScriptBody(script);
            if (scripts.TryGetValue(ScriptSyntax.CSharp, out var sourceCode)) commandBuilder.WithAdditionalScriptType(Octopus.Tentacle.Contracts.ScriptType.Csx, sourceCode);
        }
    }
}
