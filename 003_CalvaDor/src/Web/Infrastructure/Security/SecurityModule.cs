/*
 * Registers the security services with Autofac: one shared UnScopedPrincipalFactory, one
 * TeamSuggester per lifetime scope, and one ISinglePartitionPrincipal per scope.
 */
using Autofac;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Users;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SecurityModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<UnScopedPrincipalFactory>()
                .SingleInstance()
                .As<IUnScopedPrincipalFactory>();

            builder.RegisterType<TeamSuggester>()
                .InstancePerLifetimeScope()
                .AsSelf();

            // Narrows the scope's internal principal to the scope's ISpacePartition. When that
            // principal is an OctopusPrincipal, its per-partition cache hands scopes for the same
            // principal and space the same narrowed object.
            builder.Register(c => c.Resolve<IOctopusPrincipalInternal>().LimitToSinglePartition(c.Resolve<ISpacePartition>()))
                .As<ISinglePartitionPrincipal>()
                .InstancePerLifetimeScope();
        }
    }
}
