/*
 * A delegate that creates a new raw script command builder and takes no arguments.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public delegate IRawScriptCommandBuilder RawScriptCommandBuilderFactory();
}
