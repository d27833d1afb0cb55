using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    public class SpaceContextSwitcher : ISpaceContextSwitcher
    {
        readonly ILifetimeScope lifetimeScope;

        public SpaceContextSwitcher(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// Each resolve in the child scope is forwarded to the parent scope's ISpacesCache; the
        /// child neither caches nor disposes it.
        /// </summary>
        static void InheritSpacesCacheFromParentScope(ContainerBuilder builder, ILifetimeScope parentScope)
        {
            // This is explicitly registered as DependencyPerInstance to prevent Autofac from trying to cache something that should actually
            // be space scoped.
            // This is done to prevent a coding error causing the wrongly scoped resources leaking between spaces in the unlikely event
            // an isolated scope is created without using the SpaceContextSwitcher or passing through with PerformInSpaceContext.

            // This approach means that only the shared scopes (Root, Space0 (Default) and ServerTask(RunningInSpace0)) can have their resources shared
            // See DefaultSpacesCache.Provider to see what happens if request these shared scopes from a non-shared scope.
            builder.Register(c => parentScope.Resolve(typeof(ISpacesCache))).As(typeof(ISpacesCache))
                .InstancePerDependency()
                .ExternallyOwned();
        }

        /// <summary>
        /// Creates a child scope bound to the definition, resolves the dependency there and runs
        /// the action in that scope's unit of work, which commits on success and abandons on
        /// failure.
        /// </summary>
        public async Task<TReturn> PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition,
            Func<TDependency, Task<TReturn>> action,
            CancellationToken cancellationToken)
        {
            // The scope is disposed only after the unit of work finishes, so nothing resolved here
            // outlives it.
            await using var workScope = lifetimeScope.BeginLifetimeScope(builder =>
            {
                InheritSpacesCacheFromParentScope(builder, lifetimeScope);
                builder.RegisterInstance(definition).As<SpacePartitionsDefinition>();
            });

            // Resolved outside Do, so a resolution failure leaves the unit of work untouched.
            var dependency = workScope.Resolve<TDependency>();

            return await workScope.Resolve<IUnitOfWork>().Do(
                async () => await action(dependency),
                cancellationToken,
                "SpaceContextSwitcher.PerformInSpaceContext"
            );
        }
        
        /// <summary>
        /// Same as the overload above, but passes the cancellation token through to the action.
        /// </summary>
        public async Task<TReturn> PerformInSpaceContext<TDependency, TReturn>(SpacePartitionsDefinition definition,
            Func<TDependency, CancellationToken, Task<TReturn>> action,
            CancellationToken cancellationToken)
        {
            await using var workScope = lifetimeScope.BeginLifetimeScope(builder =>
            {
                InheritSpacesCacheFromParentScope(builder, lifetimeScope);
                builder.RegisterInstance(definition).As<SpacePartitionsDefinition>();
            });

            var dependency = workScope.Resolve<TDependency>();

            return await workScope.Resolve<IUnitOfWork>().Do(
                async () => await action(dependency, cancellationToken),
                cancellationToken,
                "SpaceContextSwitcher.PerformInSpaceContext"
            );
        }
    }
}
