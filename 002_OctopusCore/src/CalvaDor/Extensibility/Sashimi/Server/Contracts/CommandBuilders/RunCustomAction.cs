using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// The work of a custom action command: it logs to the step's task log and gives the step's result.
/// </summary>
public delegate Task<IActionHandlerResult> RunCustomAction(ITaskLog taskLog, CancellationToken cancellationToken);
