/*
 * Builds child Autofac lifetime scopes that re-expose chosen services from the parent scope and
 * carry over its correlation ID. Each pass-through type is registered in the child as a
 * per-dependency delegate that resolves from the parent. Each one is also externally owned, so
 * disposing the child does not dispose the parent's instances. Within each child scope,
 * ICorrelationIdProvider is replaced by a new provider that adopts the parent's ID.
 */
using System;
using System.Linq;
using Autofac;
using Autofac.Core.Resolving.Pipeline;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public class InheritedScopeLifetimeScopeProvider : ILifetimeScopeProvider
    {
        private readonly ILifetimeScope lifetimeScope;

        // These are services that should be passed through to scoped lifetimes that would otherwise not have
        // been registered.
        private readonly Type[] passThroughServiceTypes;

        public InheritedScopeLifetimeScopeProvider(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;

            passThroughServiceTypes =
           [
                typeof(SpacePartitionsDefinition),
                typeof(ISpacesCache),
                typeof(ITaskContext),
                typeof(IOctopusPrincipalInternal),
                typeof(IRelationalStorageSerializerSettingsInitializer),
                typeof(IExecutionContextProvider),
            ];
        }

        /// <summary>
        /// Extra types are appended to the defaults, which the chained constructor has already set,
        /// rather than replacing them.
        /// </summary>
        public InheritedScopeLifetimeScopeProvider(ILifetimeScope lifetimeScope, Type[] passThroughServiceTypes) : this(lifetimeScope)
        {
            this.passThroughServiceTypes = this.passThroughServiceTypes.Concat(passThroughServiceTypes).ToArray();
        }
        
        public ILifetimeScope Build()
        {
            return lifetimeScope.BeginLifetimeScope(builder =>
            {
                foreach (var serviceType in passThroughServiceTypes)
                {
                    builder.Register(_ => lifetimeScope.Resolve(serviceType)).As(serviceType).InstancePerDependency().ExternallyOwned();
                }

                // The parent's provider is resolved while the scope is built, but its
                // CorrelationId is read only when the child first resolves ICorrelationIdProvider.
                var correlationIdProvider = lifetimeScope.Resolve<ICorrelationIdProvider>();
                builder.Register(_ =>
                    {
                        var scopedCorrelationIdProvider = new CorrelationIdProvider();
                        scopedCorrelationIdProvider.AdoptCorrelationId(correlationIdProvider.CorrelationId);
                        return scopedCorrelationIdProvider;
                    })
                    .As<ICorrelationIdProvider>()
                    .InstancePerLifetimeScope();
            });
        }
    }
}
