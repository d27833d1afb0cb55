/*
 * Registers the dynamic-extensions configuration stores and the configure-command contributor with
 * Autofac, each resolved once per lifetime scope.
 */
using Autofac;
using Octopus.Core.DynamicExtensions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.DynamicExtensions
{
    public class DynamicExtensionsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DynamicExtensionsChecksConfigurationStore>()
                .As<IDynamicExtensionsChecksConfigurationStore>()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<DynamicExtensionsCommands>()
                .As<IContributeToConfigureCommand>()
                .InstancePerLifetimeScope();

            builder.RegisterType<DynamicExtensionsScriptsConfigurationStore>()
                .As<IDynamicExtensionsScriptsConfigurationStore>()
                .InstancePerLifetimeScope();

							builder.RegisterType<DynamicExtensionsFeaturesConfigurationStore>()
								.As<IDynamicExtensionsFeaturesConfigurationStore>()
								.InstancePerLifetimeScope();

							// The service is registered per root lifetime scope, so every scope in
							// the container shares one instance, unlike the per-scope stores
							// above.
							builder.RegisterType<DynamicExtensionsService>()
                .As<IDynamicExtensionsService>()
								.InstancePerRootLifetimeScope();
        }
    }
}
