/*
 * Registers server-level services with Autofac, binding each concrete type to the interface it is
 * resolved through and setting its lifetime. Types marked InstancePerRootLifetimeScope have one
 * instance shared by every scope in the container, while InstancePerLifetimeScope types get one
 * instance per nested scope.
 */
using Autofac;
using Octopus.Core;
using Octopus.Core.Features.MasterKey;
using Octopus.Core.Security;
using CalvaDor.Configuration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure;
using CalvaDor.ScriptFunctionContribution;
using CalvaDor.Web.Middleware.ActionFilters;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;

namespace CalvaDor
{
    public class ServerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            builder.RegisterType<MapsServerEnvironmentValuesToConfigItems>().As<IMapEnvironmentValuesToConfigItems>();
#pragma warning restore CS0618 // Type or member is obsolete
            builder.RegisterType<SystemOctopusPrincipalProvider>().As<IOctopusPrincipalProvider>().InstancePerLifetimeScope();
            builder.RegisterType<CloudRegionPackageContributor>().As<IContributeToPackageDeployment>().InstancePerLifetimeScope();
            builder.RegisterType<ScriptFunctionRegistrationsContributor>().As<IScriptFunctionRegistrationsContributor>().InstancePerRootLifetimeScope();
            builder.RegisterType<RouteLookup>().As<IRouteLookup>().InstancePerRootLifetimeScope();
            builder.RegisterType<MasterKeyService>().As<IMasterKeyService>().InstancePerRootLifetimeScope();
            builder.RegisterType<ServiceModeProvider>().AsSelf().InstancePerRootLifetimeScope();
        }
    }
}
