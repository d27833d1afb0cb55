/*
 * Autofac module that registers the ArgoCD services. The Git credential selector is registered as
 * its own concrete type with Autofac's default per-dependency lifetime. The application repository
 * and sync executor are registered behind their interfaces, with one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<SpaceGitCredentialSelector>();
        builder.RegisterType<ArgoCDApplicationRepository>().As<IArgoCDApplicationRepository>().InstancePerLifetimeScope();
        builder.RegisterType<ArgoCDSyncExecutor>().As<IArgoCDSyncExecutor>().InstancePerLifetimeScope();
    }
}
