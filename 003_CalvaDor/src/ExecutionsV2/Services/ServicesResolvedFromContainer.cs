/*
 * Groups four services taken from the dependency container into one constructor argument: the
 * execution planner factory, the action handlers, the service message converter provider and the
 * service message orchestrator provider. Each is stored once and exposed through a read-only
 * property.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

namespace CalvaDor.ExecutionsV2.Services;

public class ServicesResolvedFromContainer
{
    public ServicesResolvedFromContainer(ExecutionPlanner.Factory executionPlannerFactory,
                                         IEnumerable<IActionHandler> actionHandlers,
                                         ServiceMessageConverterProvider serviceMessageConverterProvider,
                                         IActionCommandServiceMessageOrchestratorProvider actionCommandServiceMessageOrchestratorProvider)
    {
        ExecutionPlannerFactory = executionPlannerFactory;
        ActionHandlers = actionHandlers;
        ServiceMessageConverterProvider = serviceMessageConverterProvider;
        ActionCommandServiceMessageOrchestratorProvider = actionCommandServiceMessageOrchestratorProvider;
    }

    public ExecutionPlanner.Factory ExecutionPlannerFactory { get; }
    /// <summary>
    /// Kept as the sequence passed in, with no copy into a list, so each enumeration walks whatever
    /// the container supplied.
    /// </summary>
    public IEnumerable<IActionHandler> ActionHandlers { get; }
    public ServiceMessageConverterProvider ServiceMessageConverterProvider { get; }
    public IActionCommandServiceMessageOrchestratorProvider ActionCommandServiceMessageOrchestratorProvider { get; }
}
