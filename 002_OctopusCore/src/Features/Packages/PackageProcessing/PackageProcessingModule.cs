/*
 * Autofac module registering the package processing services. The processor and the file provider
 * get one instance per lifetime scope, while each resolution of TemporaryFileHandle creates a new
 * instance, since each handle owns its own path.
 */
using Autofac;

namespace Octopus.Core.Features.Packages.PackageProcessing
{
    public class PackageProcessingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<BuiltInPackageProcessor>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<TemporaryPackageFileProvider>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<TemporaryFileHandle>()
                .InstancePerDependency();
        }
    }
}
