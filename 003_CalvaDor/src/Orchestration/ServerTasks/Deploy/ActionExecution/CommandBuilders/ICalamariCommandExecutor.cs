/*
 * Runs the command described by an ICalamariCommandBuilder and returns its IActionHandlerResult
 * asynchronously. IRawShellCommandExecutor has the same shape for raw shell commands.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

public interface ICalamariCommandExecutor
{
    Task<IActionHandlerResult> Execute(ICalamariCommandBuilder builder, CancellationToken cancellationToken);
}
