using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Work the server does itself as a step, run through the same visitor as the other commands.
/// </summary>
public interface ICustomActionCommand : IActionHandlerCommand
{
    Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken);
}
