/*
 * Casts a Calamari command builder to the legacy cloud builder interface, throwing
 * InvalidCastException when the builder does not implement it.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public static class CalamariCommandBuilderExtensionMethods
    {
        public static ILegacyCalamariCloudCommandBuilder AsLegacyBuilder(this ICalamariCommandBuilder builder)
            => (ILegacyCalamariCloudCommandBuilder)builder;
    }
}
