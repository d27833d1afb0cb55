/*
 * Creates handler instances for planned actions by looking up each action's definition, resolving
 * its handler type from the Autofac lifetime scope, and casting the result to the requested role:
 * server, target or resume.
 */
using Autofac;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IActionHandlerFactory
{
    IServerActionHandler CreateServerAction(PlannedAction action);
    ITargetActionHandler CreateTargetAction(PlannedAction action);
    IServerResumeActionHandler CreateResumeHandler(PlannedAction action);
}

public class ActionHandlerFactory(
    IDeploymentActionRegistry actionRegistry,
    ILifetimeScope lifetimeScope) : IActionHandlerFactory
{
    public IServerActionHandler CreateServerAction(PlannedAction action)
    {
        var definition = actionRegistry.GetDefinition(action);
        return (IServerActionHandler)lifetimeScope.Resolve(definition.ActionHandlerType);
    }

    public ITargetActionHandler CreateTargetAction(PlannedAction action)
    {
        var definition = actionRegistry.GetDefinition(action);
        return (ITargetActionHandler)lifetimeScope.Resolve(definition.ActionHandlerType);
    }

    public IServerResumeActionHandler CreateResumeHandler(PlannedAction action)
    {
        var definition = actionRegistry.GetDefinition(action);
        // Unlike the two methods above, whose direct casts throw if the resolved type lacks the
        // interface, this one falls back to a NoResumeHandler when the handler does not support
        // resuming.
        return lifetimeScope.Resolve(definition.ActionHandlerType) as IServerResumeActionHandler ?? new NoResumeHandler();
    }
}
