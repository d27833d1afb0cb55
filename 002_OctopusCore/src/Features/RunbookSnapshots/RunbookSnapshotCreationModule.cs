/*
 * Registers the runbook snapshot creation services with Autofac, with one shared instance per
 * lifetime scope.
 */
using Autofac;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Runbooks;

namespace Octopus.Core.Features.RunbookSnapshots
{
    public class RunbookSnapshotCreationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // The package reference resolver is registered only as its concrete type, while the
            // two services below are resolved through their interfaces.
            builder.RegisterType<RunbookSnapshotPackageReferenceResolver>()
                .AsSelf()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<CreateRunbookSnapshotService>().As<ICreateRunbookSnapshotService>().InstancePerLifetimeScope();
            builder.RegisterType<RunbookDependencySelector>().As<IRunbookDependencySelector>().InstancePerLifetimeScope();
        }
    }
}
