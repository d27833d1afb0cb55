/*
 * A delegate that creates a Calamari command builder for a given Calamari flavour and command
 * name.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public delegate IRunCalamariCommandBuilder RunCalamariCommandBuilderFactory(CalamariFlavour flavour, string calamariCommand);
}
