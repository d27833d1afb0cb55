/*
 * Registers the Argo CD sync facade with Autofac, one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Features.Kubernetes.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDSyncModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ArgoCDSyncRemoteFacade>()
            .As<IArgoCDSyncRemoteFacade>()
            .InstancePerLifetimeScope();
    }
}
