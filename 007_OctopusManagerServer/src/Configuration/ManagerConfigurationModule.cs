/*
 * Registers, for Autofac, the services that find and manage application instances on this machine,
 * using the Windows registry and Windows services. The application name given to the constructor
 * is returned unchanged to anything that resolves ApplicationName.
 */
using Autofac;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Services;
using Octopus.Shared.Startup;

namespace Octopus.Manager.Server.Configuration
{
    public class ManagerConfigurationModule : Module
    {
        readonly ApplicationName applicationName;

        public ManagerConfigurationModule(ApplicationName applicationName)
        {
            this.applicationName = applicationName;
        }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // One startup request is shared across the root lifetime scope, so every resolver in
            // it sees the same object.
            builder.Register(_ => new StartUpDynamicInstanceRequest())
                .As<StartUpInstanceRequest>()
                .InstancePerRootLifetimeScope();
            
            builder.Register(_ => applicationName)
                .As<ApplicationName>();

            // These registrations keep the Autofac default, so each resolution builds a new
            // instance.
            builder.RegisterType<WindowsRegistryApplicationInstanceStore>()
                .As<IRegistryApplicationInstanceStore>();

            builder.RegisterType<WindowsServiceConfigurator>()
                .As<IServiceConfigurator>();

            builder.RegisterType<ApplicationInstanceStore>()
                .As<IApplicationInstanceStore>();

            builder.RegisterType<ApplicationInstanceManager>()
                .As<IApplicationInstanceManager>();

            builder.RegisterType<ApplicationInstanceSelector>()
                .As<IApplicationInstanceSelector>();
        }
    }
}
