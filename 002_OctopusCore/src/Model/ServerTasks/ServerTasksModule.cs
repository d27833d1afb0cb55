/*
 * Autofac module that registers the services behind running, blocking, cancelling and estimating
 * server tasks, each behind its interface except one.
 */
using Autofac;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model.ServerTasks.Rules.WhenServerTaskIsAskedToCancel;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;

namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// Responsible for registering all of the components which support the ServerTasks data model and
/// APIs used to communicate with them.
/// </summary>
public class ServerTasksModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // Root-lifetime-scope registrations give one instance per container, so any state they
        // hold is shared by every nested scope.
        builder.RegisterType<RunningTaskLookup>().As<IRunningTaskLookup>().InstancePerRootLifetimeScope();
        // No lifetime call means Autofac's default, a new instance for each resolve; the same
        // holds for the duration calculator.
        builder.RegisterType<BlockingTaskService>().As<IBlockingTaskService>();
        // Registered AsSelf, so it is resolved by its concrete type, not an interface.
        builder.RegisterType<EnsureTaskCancelledTimeoutProvider>().AsSelf().InstancePerRootLifetimeScope();
        builder.RegisterType<BlockingThreadCoordinator>().As<IBlockingThreadCoordinator>().InstancePerRootLifetimeScope();
        // One instance per lifetime scope, shared within that scope only.
        builder.RegisterType<ServerTaskProcessProvider>().As<IServerTaskProcessProvider>().InstancePerLifetimeScope();
        builder.RegisterType<CreateTaskResourceFromServerTask>().As<ICreateTaskResourceFromServerTask>().InstancePerDependency();
        builder.RegisterType<HistoricalAverageEstimatedTaskDurationCalculator>().As<IEstimatedTaskDurationCalculator>();
    }
}
