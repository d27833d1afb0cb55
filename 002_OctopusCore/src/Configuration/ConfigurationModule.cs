/*
 * Autofac module that wires instance selection, key-value configuration and platform-specific
 * services. The currently selected application instance is the hub: its Configuration and
 * WritableConfiguration are registered as IKeyValueStore and IWritableKeyValueStore, which classes
 * such as CommunicationsConfiguration receive. On Windows it registers registry,
 * service-configurator, admin-rights and watchdog implementations, and on other systems it
 * registers Null or Linux counterparts.
 */
using System;
using Autofac;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Services;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Configuration;
using Octopus.Core.Startup;

namespace Octopus.Core.Configuration
{
    public class ConfigurationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // No lifetime is given, so Autofac's default of one per dependency applies and Current
            // is read again on each resolve. The key-value stores below are cached per root scope
            // instead.
            builder.Register(c => c.Resolve<IApplicationInstanceSelector>().Current)
                .AsSelf();

            // The platform check runs once when the module loads and fixes which implementations
            // the container holds.
            if (OperatingSystem.IsWindows())
            {
                builder.RegisterType<WindowsRegistryApplicationInstanceStore>().As<IRegistryApplicationInstanceStore>();
                builder.RegisterType<WindowsServiceConfigurator>().As<IServiceConfigurator>();
            }
            else
            {
                builder.RegisterType<NullRegistryApplicationInstanceStore>().As<IRegistryApplicationInstanceStore>();
                builder.RegisterType<LinuxServiceConfigurator>().As<IServiceConfigurator>();
            }

            builder.RegisterType<EnvironmentVariableReader>().As<IEnvironmentVariableReader>();
            builder.RegisterType<ApplicationInstanceStore>().As<IApplicationInstanceStore>();
            builder.RegisterType<EnvFileLocator>().As<IEnvFileLocator>().InstancePerRootLifetimeScope();
            // Both contributors are registered under the same interface, so resolving a collection
            // yields both. A single resolve gets the last one registered, the environment
            // contributor.
            builder.RegisterType<EnvFileConfigurationContributor>().As<IApplicationConfigurationContributor>();
            builder.RegisterType<EnvironmentConfigurationContributor>().As<IApplicationConfigurationContributor>();
            builder.RegisterType<ApplicationInstanceSelector>().As<IApplicationInstanceSelector>().InstancePerRootLifetimeScope();
            
            if (OperatingSystem.IsWindows())
            {
                builder.RegisterType<WindowsLocalAdminRightsChecker>().As<IWindowsLocalAdminRightsChecker>().InstancePerRootLifetimeScope();
            }
            else
            {
                builder.RegisterType<NullLocalAdminRightsChecker>().As<IWindowsLocalAdminRightsChecker>().InstancePerRootLifetimeScope();
            }
            
            builder.RegisterType<ApplicationInstanceManager>().As<IApplicationInstanceManager>().InstancePerRootLifetimeScope();
            
            // Cached per root scope, so the store is taken from whichever instance is Current at
            // first resolution. An instance must already be selected before anything that needs
            // settings is resolved.
            builder.Register(c => c.Resolve<IApplicationInstanceSelector>().Current.Configuration)
                .As<IKeyValueStore>()
                .InstancePerRootLifetimeScope();

            builder.Register(c => c.Resolve<IApplicationInstanceSelector>().Current.WritableConfiguration)
                .As<IWritableKeyValueStore>()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<HomeConfiguration>().As<IHomeConfiguration>().InstancePerRootLifetimeScope();
            builder.RegisterType<WritableHomeConfiguration>().As<IWritableHomeConfiguration>().InstancePerRootLifetimeScope();
            builder.RegisterType<LogInitializer>().AsSelf();
            builder.RegisterType<LoggingConfiguration>().As<ILoggingConfiguration>().InstancePerRootLifetimeScope();

            builder.RegisterType<ProxyConfiguration>().As<IProxyConfiguration>();
            builder.RegisterType<WritableProxyConfiguration>().As<IWritableProxyConfiguration>();

            RegisterWatchdog(builder);
        }

        /// <summary>
        /// Windows gets the real watchdog and every other platform gets NullWatchdog, with the
        /// default per-dependency lifetime.
        /// </summary>
        static void RegisterWatchdog(ContainerBuilder builder)
        {
            if (OperatingSystem.IsWindows())
                builder.RegisterType<Watchdog>().As<IWatchdog>();
            else
                builder.RegisterType<NullWatchdog>().As<IWatchdog>();
        }
    }
}
