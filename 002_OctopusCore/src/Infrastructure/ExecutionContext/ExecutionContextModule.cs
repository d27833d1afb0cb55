/*
 * Autofac module registering ExecutionContextProvider as IExecutionContextProvider through the
 * InstancePerLifetimeScopeOnly registration extension.
 */
using Autofac;
using Octopus.Core.Modules;

namespace Octopus.Core.Infrastructure.ExecutionContext;

public class ExecutionContextModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<ExecutionContextProvider>().As<IExecutionContextProvider>().InstancePerLifetimeScopeOnly();
    }
}
