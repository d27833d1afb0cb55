/*
 * Autofac module that registers the Platform Hub services. The permissions service is shared per
 * lifetime scope, while the other two use Autofac's default instance-per-dependency lifetime.
 */
using Autofac;

namespace Octopus.Core.Features.PlatformHub
{
    public class PlatformHubModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DeploymentPermissionsService>().As<IDeploymentPermissionsService>().InstancePerLifetimeScope();
            builder.RegisterType<DeployReleaseActionPackageHydrator>().As<IDeployReleaseActionPackageHydrator>();
            // AsSelf registers only the concrete type, so consumers must depend on the class
            // rather than an interface.
            builder.RegisterType<PlatformHubFeatureTogglesProvider>().AsSelf();
        }
    }
}
