/*
 * Supplies task log factories whose appenders are each wrapped in a unit-of-work decorator made by
 * the injected factory delegate. The caller's state provider is passed straight through to the new
 * TaskLogFactory.
 */
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.Sagas.TaskLogging;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Logging;

public class UnitOfWorkTaskLogFactoryProvider : IUnitOfWorkTaskLogFactoryProvider
{
    readonly IEnumerable<ITaskLogAppender> appenders;
    readonly Func<ITaskLogAppender, UnitOfWorkTaskLogAppenderDecorator> decoratorFactory;

    public UnitOfWorkTaskLogFactoryProvider(
        IEnumerable<ITaskLogAppender> appenders,
        Func<ITaskLogAppender, UnitOfWorkTaskLogAppenderDecorator> decoratorFactory)
    {
        this.appenders = appenders;
        this.decoratorFactory = decoratorFactory;
    }
    
    public ITaskLogFactory Get(ITaskLogStateProvider stateProvider)
    {
        return new TaskLogFactory(WrapAppenders(), stateProvider);
    }
    
    /// <summary>
    /// Wrapping happens on every call, so each factory gets its own new set of decorators around
    /// the same appenders.
    /// </summary>
    ITaskLogAppender[] WrapAppenders()
        => appenders.Select(decoratorFactory).ToArray();
}
