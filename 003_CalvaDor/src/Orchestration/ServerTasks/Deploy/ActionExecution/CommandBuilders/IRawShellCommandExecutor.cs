/*
 * Runs a command from an IRawShellCommandBuilder and returns an IActionHandlerResult. It matches
 * ICalamariCommandExecutor, so both kinds of builder end in the same result type.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public interface IRawShellCommandExecutor
    {
        Task<IActionHandlerResult> Execute(IRawShellCommandBuilder builder, CancellationToken cancellationToken);
    }
}
