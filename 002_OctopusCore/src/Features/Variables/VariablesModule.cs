/*
 * Registers the variable feature's services with Autofac, each exposed only through its interface;
 * the singly scoped finder and the snapshotter are marked per-dependency explicitly, and the rest
 * take Autofac's default lifetime, which also gives a new instance per resolve.
 */
using Autofac;
using Octopus.Core.Features.Variables.Mapping;

namespace Octopus.Core.Features.Variables;

public class VariablesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<VariableUpdater>().As<IVariableUpdater>();
        builder.RegisterType<SinglyScopedVariableFinder>().As<ISinglyScopedVariableFinder>().InstancePerDependency();
        builder.RegisterType<VariableSnapshotSnapshotter>().As<IVariableSnapshotSnapshotter>().InstancePerDependency();
        builder.RegisterType<VariableScopesProvider>().As<IVariableScopesProvider>();
        builder.RegisterType<VariableRectifier>().As<IVariableRectifier>();
        builder.RegisterType<CreateVariableSetResourceFromVariableSet>().As<ICreateVariableSetResourceFromVariableSet>();
        builder.RegisterType<VariableService>().As<IVariableService>();
        builder.RegisterType<VariableSnapshotCollector>().As<IVariableSnapshotCollector>();
    }
}
