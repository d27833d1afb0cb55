/*
 * Opens a child Autofac scope for one running task, built on the server-task scope for that task's
 * id and space. It registers the task itself, its arguments and the per-task services that code
 * resolved in that scope depends on. The caller's optional registrations run last, and since
 * Autofac's default for a service is its last registration, they can replace any service
 * registered here.
 */
using System;
using System.Threading;
using Autofac;
using Autofac.Builder;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.Orchestration;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;

namespace CalvaDor.Orchestration.ServerTasks
{
    public static class LifetimeScopeExtensionMethods
    {
        public static ILifetimeScope BeginLifetimeScopeForRunningTask(
            this ILifetimeScope container,
            object tag,
            IRunningTask task,
            Action<ContainerBuilder> containerBuilder = null)
        {
            return container.BeginLifetimeScopeForServerTask(tag, task.TaskId.ToServerTaskId(), task.SpaceId, builder =>
            {
                builder.RegisterInstance(task).As<ITaskContext>().As<ICancellable>();
                // Registered under its runtime type and every interface it implements, so code can
                // resolve the concrete argument type directly.
                builder.RegisterInstance(task.Arguments).AsSelf().AsImplementedInterfaces();
                builder.RegisterType<SystemAutomationContext>().As<IAutomationContext>().InstancePerLifetimeScope();
                builder.RegisterType<WorkerPoolProvider>().As<IWorkerPoolProvider>().InstancePerLifetimeScope();
                // SingleInstance in a child scope gives one shared instance for this scope and its
                // nested scopes, whereas the InstancePerLifetimeScope registrations above give
                // each nested scope its own instance.
                builder.RegisterType<WorkerLeases>().As<IWorkerLeases>().SingleInstance();
                builder.RegisterType<GuidanceState>().As<IGuidanceState>().SingleInstance();
                builder
                    .Register(c =>
                    {
                        // This runs on the first resolve only and is then cached, so the thread id
                        // is that of the thread that first resolves the service.
                        var cdid = c.Resolve<ICorrelationIdProvider>().CorrelationId;
                        var transactionName = new TransactionName(task.RootTaskControllerType.Name,
                            cdid,
                            Thread.CurrentThread.ManagedThreadId);
                        return new ExplicitTransactionNamingService(transactionName.ToString());
                    })
                    .As<ITransactionNamingService>()
                    .SingleInstance();
                // No lifetime is given, so Autofac creates a new TaskName on each resolve.
                builder.Register(_ => new TaskName(task.Name)).As<TaskName>();
                containerBuilder?.Invoke(builder);
            });
        }
    }
}
