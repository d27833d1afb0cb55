/*
 * Registers the package notes retriever with Autofac behind its interface, with one instance per
 * lifetime scope.
 */
using Autofac;

namespace Octopus.Core.Features.Packages;

public class PackageNotesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<PackageNotesRetriever>()
            .As<IPackageNotesRetriever>()
            .InstancePerLifetimeScope();
    }
}
