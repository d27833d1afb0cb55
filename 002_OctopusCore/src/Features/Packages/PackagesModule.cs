/*
 * Registers the package notes retriever and version resolver with Autofac under their interfaces,
 * with one instance per lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.Packages;

public class PackagesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<PackageNotesRetriever>().As<IPackageNotesRetriever>().InstancePerLifetimeScope();
        builder.RegisterType<PackageVersionResolver>().As<IPackageVersionResolver>().InstancePerLifetimeScope();
    }
}
