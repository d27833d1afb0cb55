/*
 * Adds every entry of a ScriptCollection to a raw shell command builder and returns the resulting
 * builder.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.ExecutionsV2.Model
{
    public static class RawShellCommandBuilderExtensionMethods
    {
        public static IRawShellCommandBuilder WithScriptCollection(this IRawShellCommandBuilder rawShellCommandBuilder, ScriptCollection scriptCollection)
        {
            foreach (var (key, value) in scriptCollection)
            {
                // The builder is reassigned each time so the next call is made on whatever
                // instance WithScript returned; with an empty collection the original builder
                // comes back unchanged.
                rawShellCommandBuilder = rawShellCommandBuilder.WithScript(key, value);
            }

            return rawShellCommandBuilder;
        }
    }
}
