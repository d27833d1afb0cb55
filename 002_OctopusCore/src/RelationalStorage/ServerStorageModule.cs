/*
 * Registers the relational storage types with Autofac. The transaction factory is shared within a
 * lifetime scope, each resolve of the transaction gets a new instance, and the store uses
 * InstancePerLifetimeScopeOnly. All three are marked with MustNotBeResolvedFromNamedScope for
 * OctopusTaskScope, and the first two also with MustNotBeResolvedFromRootScopes, each with its own
 * message.
 */
using Autofac;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Modules;

namespace Octopus.Core.RelationalStorage;

public class ServerStorageModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<OctopusRelationalTransactionFactory>()
            .As<IOctopusRelationalTransactionFactory>()
            .InstancePerLifetimeScope()
            .MustNotBeResolvedFromRootScopes("This component type must only be resolved from a child scope.")
            .MustNotBeResolvedFromNamedScope(MatchingScopeLifetimeTags.OctopusTaskScope, "This component type must not be resolved from this named scope.");

        // InstancePerDependency means every component that asks for a transaction receives a
        // separate instance.
        builder.RegisterType<OctopusRelationalTransaction>()
            .AsSelf()
            .InstancePerDependency()
            .MustNotBeResolvedFromRootScopes("This component type must only be resolved from a child scope.")
            .MustNotBeResolvedFromNamedScope(MatchingScopeLifetimeTags.OctopusTaskScope, "This component type must not be resolved from this named scope.");

        builder.RegisterType<OctopusRelationalStore>()
            .As<IOctopusRelationalStore>()
            .InstancePerLifetimeScopeOnly()
            .MustNotBeResolvedFromNamedScope(MatchingScopeLifetimeTags.OctopusTaskScope, "This component type must not be resolved from this named scope.");
    }
}
