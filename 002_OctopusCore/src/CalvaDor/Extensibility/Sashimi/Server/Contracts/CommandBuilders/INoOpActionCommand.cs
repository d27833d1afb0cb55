using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// A step command that does nothing and reports its result.
/// </summary>
public interface INoOpActionCommand : IActionHandlerCommand
{
    Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken);
}
