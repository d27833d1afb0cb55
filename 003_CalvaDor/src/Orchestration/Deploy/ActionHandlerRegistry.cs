using Autofac;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    /// <summary>
    /// The <see cref="IActionHandlerRegistry"/> gets the <see cref="ILifetimeScope"/> to resolve the action handlers.
    /// This should never involve doing anything with the manifest or passing anything through the ctor other than what
    /// autofac handles.
    /// If we need more details to pass through that would indicate an issue with the implementation of the deployment steps
    /// and handlers and that we are obtaining the handler incorrectly or that it's doing too much.
    /// </summary>
    public class ActionHandlerRegistry : IActionHandlerRegistry
    {
        readonly IDeploymentActionRegistry actionRegistry;
        readonly ILifetimeScope lifetimeScope;

        public ActionHandlerRegistry(IDeploymentActionRegistry actionRegistry, ILifetimeScope lifetimeScope)
        {
            this.actionRegistry = actionRegistry;
            this.lifetimeScope = lifetimeScope;
        }
        /// <summary>
        /// The resolved type is cast directly, so a definition whose handler does not implement
        /// this interface throws InvalidCastException.
        /// </summary>
        public IServerActionHandler CreateServerAction(PlannedAction action)
        {
            var actionDefinition = actionRegistry.GetDefinition(action);
            return (IServerActionHandler)lifetimeScope.Resolve(actionDefinition.ActionHandlerType);
        }

        public IWorkerActionHandler CreateWorkerAction(PlannedAction action)
        {
            var actionDefinition = actionRegistry.GetDefinition(action);
            return (IWorkerActionHandler)lifetimeScope.Resolve(actionDefinition.ActionHandlerType);
        }

        /// <summary>
        /// Unlike the other factories, a handler without resume support is not an error; a
        /// NoResumeHandler stands in.
        /// </summary>
        public IServerResumeActionHandler CreateResumeHandler(PlannedAction action)
        {
            var actionDefinition = actionRegistry.GetDefinition(action);

            return lifetimeScope.Resolve(actionDefinition.ActionHandlerType) as IServerResumeActionHandler ??
                   new NoResumeHandler();
        }
    }
}
