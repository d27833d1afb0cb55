/*
 * Registers the ArgoCD gateway health facade with Autofac, so resolves within one root lifetime
 * scope share a single instance.
 */
using Autofac;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

public class ArgoCDGatewayHealthCheckModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ArgoCDGatewayHealthRemoteFacade>()
            .As<IArgoCDGatewayHealthRemoteFacade>()
            .InstancePerRootLifetimeScope();
    }
}
