/*
 * Registers configuration, user, team membership and settings-value services with Autofac,
 * choosing a lifetime for each, and also pulls in the registrations from
 * RawConfigurationStoreModule.
 */
using Autofac;
using Octopus.Core.Configuration;
using Octopus.Core.Repositories;
using Octopus.Data;
using Octopus.Data.Storage.User;
using Octopus.Extensibility.Actions.HostServices.Users;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.Extensibility.HostServices.Model.Environments;
using CalvaDor.Extensibility.HostServices.Model.Projects;

namespace Octopus.Core.Repositories
{
    public class ServerExtensibilityStoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Creates a new instance on each resolve, so resolving the read interface and the
            // writable interface separately yields two distinct objects.
            builder.RegisterType<ServerConfigurationStore>()
                .As<IServerConfigurationStore>()
                .As<IWriteableServerConfigurationStore>()
                .InstancePerDependency();

            // Creates one shared instance for the root scope, which every child lifetime scope
            // reuses.
            builder.RegisterType<ServerConfigurationMemento>()
                .As<IServerConfigurationMemento>()
                .InstancePerRootLifetimeScope();

            // One UserStore class serves all three user interfaces, and each resolve creates a
            // fresh instance.
            builder.RegisterType<UserStore>()
                .As<IUserStore>()
                .As<IUpdateableUserStore>()
                .As<IOctopusUserStore>()
                .InstancePerDependency();

            builder.RegisterType<TeamMembershipProvider>()
                .As<ITeamMembershipProvider>()
                .InstancePerDependency();

            // Creates one instance per lifetime scope, shared within that scope and separate
            // across scopes.
            builder.RegisterType<ProjectSettingsRepository>()
                .As<IProvideProjectSettingsValues>()
                .InstancePerLifetimeScope();

            builder.RegisterType<DeploymentEnvironmentSettingsRepository>()
                .As<IProvideDeploymentEnvironmentSettingsValues>()
                .InstancePerLifetimeScope();

            builder.RegisterModule<RawConfigurationStoreModule>();
        }
    }
}
