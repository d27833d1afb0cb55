/*
 * Finds the action handler for an action type, optionally for a given version; when the version is
 * left out, it is null.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Features.ServerTasks;

public interface IActionHandlerRegistry
{
    IActionHandler GetHandler(string actionType, string? version = null);
}
