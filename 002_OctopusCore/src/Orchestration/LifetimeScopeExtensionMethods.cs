/*
 * Opens Autofac child lifetime scopes that run work as the system principal, either for a single
 * space or for a single server task. Each helper registers space partitions, a principal provider
 * and a system-runner principal into the new scope. The server-task variant also registers the
 * task id and the task log stack types. An optional callback can add or replace registrations.
 */
using Autofac;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Orchestration
{
    public static class LifetimeScopeExtensionMethods
    {
        public static ILifetimeScope BeginLifetimeScopeForSpace(this ILifetimeScope container, SpaceId spaceId, Action<ContainerBuilder>? containerBuilder = null)
        {
            return container.BeginLifetimeScope(builder =>
            {
                builder.RegisterInstance(SpacePartitionsDefinition.SpecificSpace(spaceId))
                    .As<SpacePartitionsDefinition>();
                builder.RegisterType<SystemOctopusPrincipalProvider>()
                    .As<IOctopusPrincipalProvider>()
                    .SingleInstance();
                // The principal is built from IUnScopedPrincipalFactory when it is first resolved,
                // and is then reused for the life of the scope.
                _ = builder.Register(c => c.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                    .As<IOctopusPrincipalInternal>()
                    .SingleInstance();
                // The callback runs after the default registrations, so Autofac's
                // last-registration-wins rule lets it override any of them.
                containerBuilder?.Invoke(builder);
            });
        }

        /// <summary>
        /// The tag is attached to the new scope so that Autofac matching-scope registrations and
        /// lookups can find this scope.
        /// </summary>
        public static ILifetimeScope BeginLifetimeScopeForServerTask(this ILifetimeScope container, object tag, ServerTaskId taskId, SpaceId spaceId, Action<ContainerBuilder>? containerBuilder = null)
        {
            return container.BeginLifetimeScope(tag, builder =>
            {
                // A null space id gives system-only partitions. Otherwise the given space is used
                // with the system partition added, whereas BeginLifetimeScopeForSpace registers
                // the specific space alone.
                builder.RegisterInstance(spaceId == null ? SpacePartitionsDefinition.SystemOnly() : SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem())
                    .As<SpacePartitionsDefinition>();
                // Unlike the single-instance registration in the space scope, the provider is
                // created per lifetime scope, so each scope nested under this one gets its own
                // provider.
                builder.RegisterType<SystemOctopusPrincipalProvider>()
                    .As<IOctopusPrincipalProvider>()
                    .InstancePerLifetimeScope();
                _ = builder.Register(c => c.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                    .As<IOctopusPrincipalInternal>()
                    .SingleInstance();
                // Because the id is registered as an instance, components in this scope can take a
                // ServerTaskId dependency and receive this task's id.
                builder
                    .RegisterInstance(taskId);
                builder.RegisterType<TaskLogStack>()
                    .As<ITaskLogStack>()
                    .SingleInstance();
                builder.RegisterType<TaskLogStackFactory>()
                    .As<ITaskLogStackFactory>()
                    .SingleInstance();
                containerBuilder?.Invoke(builder);
            });
        }

        
    }
}
