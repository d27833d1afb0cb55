/*
 * Builds a child Autofac lifetime scope that runs as the system. It registers the system runner
 * principal, SystemOctopusPrincipalProvider and all space partitions by default, and it runs the
 * callbacks collected through WithAdditionalConfiguration. Listed infrastructure services are
 * forwarded from the parent, and the child gets its own correlation id provider seeded from the
 * parent's.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

internal class SystemScopedLifetimeScopeProvider : IConfigurableLifetimeScopeProvider
{
    readonly ILifetimeScope lifetimeScope;
    /// <summary>
    /// Callbacks must be added before Build to affect that scope; the list is never cleared, so
    /// every later Build reapplies all of them.
    /// </summary>
    readonly IList<Action<ContainerBuilder>> configurations = [];

    public SystemScopedLifetimeScopeProvider(ILifetimeScope lifetimeScope)
    {
        this.lifetimeScope = lifetimeScope;
    }

    public IConfigurableLifetimeScopeProvider WithAdditionalConfiguration(Action<ContainerBuilder> configuration)
    {
        configurations.Add(configuration);
        return this;
    }

    public ILifetimeScope Build()
    {
        // Request the services we will need to fill the few registrations we'll need upfront.
        var infrastructureRegistrationTypes = new[]
        {
            typeof(IRelationalStorageSerializerSettingsInitializer)
        };

        return lifetimeScope.BeginLifetimeScope(
            builder =>
            {
                // Set the default Spaces for this scope
                // This will be configured further in the WithAdditionalConfiguration
                builder.Register(_ => SpacePartitionsDefinition.AllPartitions())
                    .As<SpacePartitionsDefinition>();

                // Callbacks run after the default partitions and before the principal
                // registrations. Under Autofac's last-registration-wins rule, a callback can
                // replace the partitions but not the principal services.
                foreach (var config in configurations)
                {
                    config(builder);
                }

                builder.RegisterType<SystemOctopusPrincipalProvider>()
                    .As<IOctopusPrincipalProvider>()
                    .InstancePerLifetimeScope();
                
                builder.Register(c => c.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                    .As<Model.Users.IOctopusPrincipalInternal>()
                    .SingleInstance();

                foreach (var serviceType in infrastructureRegistrationTypes)
                {
                    // Resolved from the parent on every request and marked externally owned, so
                    // disposing the child scope leaves the parent's instance alone.
                    builder.Register(c => lifetimeScope.Resolve(serviceType))
                        .As(serviceType)
                        .InstancePerDependency()
                        .ExternallyOwned();
                }

                // The parent provider is resolved now, but its CorrelationId is read only when the
                // child first resolves its own provider.
                var correlationIdProvider = lifetimeScope.Resolve<ICorrelationIdProvider>();
                builder
                    .Register(_ =>
                    {
                        var correlationProvider = new CorrelationIdProvider();
                        correlationProvider.AdoptCorrelationId(correlationIdProvider.CorrelationId);
                        return correlationProvider;
                    }).As<ICorrelationIdProvider>()
                    .InstancePerLifetimeScope();
            });
    }
}
