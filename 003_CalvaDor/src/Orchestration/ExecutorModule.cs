/*
 * Registers the executor factories with Autofac, each per lifetime scope. The built-in worker
 * implementation is picked once, when the container is built, from an environment toggle.
 */
using Autofac;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

namespace CalvaDor.Orchestration;

public class ExecutorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ExecutorFactory>().As<IExecutorFactory>().InstancePerLifetimeScope();
        builder.RegisterType<MachineExecutorFactory>().As<IMachineExecutorFactory>().InstancePerLifetimeScope();

        // With the toggle off, the NotSupported factory is registered per root scope, so all child
        // scopes share one instance.
        if (ExecutorFeatureToggle.IsBuiltInWorkerEnabled()) builder.RegisterType<BuiltInWorkerExecutorFactory>().As<IBuiltInWorkerExecutorFactory>().InstancePerLifetimeScope();
        else builder.RegisterType<NotSupportedBuiltInWorkerExecutorFactory>().As<IBuiltInWorkerExecutorFactory>().InstancePerRootLifetimeScope();
    }
}
