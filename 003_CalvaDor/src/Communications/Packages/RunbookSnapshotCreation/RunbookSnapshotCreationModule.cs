/*
 * Registers three runbook snapshot services with Autofac, each shared within a lifetime scope: the
 * package reference resolver by its own type, and the snapshot-creation service and dependency
 * selector by their interfaces, so consumers must resolve those two through the interfaces.
 */
using Autofac;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.RunbookSnapshots;
using CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments;

namespace CalvaDor.Communications.Packages.RunbookSnapshotCreation;

public class RunbookSnapshotCreationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<RunbookSnapshotPackageReferenceResolver>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<CreateRunbookSnapshotService>().As<ICreateRunbookSnapshotService>().InstancePerLifetimeScope();
        builder.RegisterType<RunbookDependencySelector>().As<IRunbookDependencySelector>().InstancePerLifetimeScope();
    }
}
