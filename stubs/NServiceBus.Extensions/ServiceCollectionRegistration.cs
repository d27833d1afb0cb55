// Stand-in for the NServiceBus 8+ registration forms that the served NServiceBus 7.0.1 lacks (RegisterComponents taking an IServiceCollection callback; AddScoped/AddSingleton on the components): written from this program's calls.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.ObjectBuilder;

namespace NServiceBus
{
    /// <summary>
    /// In NServiceBus 8+ RegisterComponents hands an IServiceCollection to the callback. Here the
    /// callback fills a collection, and each of its descriptors is handed on to 7.0.1's
    /// IConfigureComponents: singleton -> one instance for the endpoint, scoped -> one per message
    /// (unit of work), transient -> one per call.
    /// </summary>
    public static class ServiceCollectionRegistration
    {
        public static void RegisterComponents(this EndpointConfiguration endpointConfiguration, Action<IServiceCollection> registration)
        {
            ArgumentNullException.ThrowIfNull(registration);
            var services = new ServiceCollection();
            registration(services);
            endpointConfiguration.RegisterComponents(components =>
            {
                foreach (var descriptor in services)
                    components.Register(descriptor);
            });
        }

        public static IConfigureComponents AddScoped<TService>(this IConfigureComponents components) where TService : class
        {
            components.ConfigureComponent<TService>(DependencyLifecycle.InstancePerUnitOfWork);
            return components;
        }

        public static IConfigureComponents AddScoped<TService, TImplementation>(this IConfigureComponents components)
            where TService : class
            where TImplementation : class, TService
        {
            // 7.0.1 registers a concrete type under its interfaces too; another service type is led to it.
            components.ConfigureComponent(typeof(TImplementation), DependencyLifecycle.InstancePerUnitOfWork);
            if (!typeof(TService).IsInterface && typeof(TService) != typeof(TImplementation))
                components.ConfigureComponent<TService>(builder => builder.Build<TImplementation>(), DependencyLifecycle.InstancePerUnitOfWork);
            return components;
        }

        public static IConfigureComponents AddSingleton<TService>(this IConfigureComponents components, TService implementationInstance) where TService : class
        {
            ArgumentNullException.ThrowIfNull(implementationInstance);
            components.RegisterSingleton(typeof(TService), implementationInstance);
            return components;
        }

        static void Register(this IConfigureComponents components, ServiceDescriptor descriptor)
        {
            if (descriptor.IsKeyedService)
                throw new NotSupportedException($"Keyed service '{descriptor.ServiceType}' cannot be registered on this endpoint's container.");

            var lifecycle = descriptor.Lifetime switch
            {
                ServiceLifetime.Singleton => DependencyLifecycle.SingleInstance,
                ServiceLifetime.Scoped => DependencyLifecycle.InstancePerUnitOfWork,
                _ => DependencyLifecycle.InstancePerCall
            };

            if (descriptor.ImplementationInstance is { } instance)
            {
                components.RegisterSingleton(descriptor.ServiceType, instance);
            }
            else if (descriptor.ImplementationFactory is { } factory)
            {
                RegisterFactoryMethod.MakeGenericMethod(descriptor.ServiceType).Invoke(null, [components, factory, lifecycle]);
            }
            else if (descriptor.ImplementationType is { } implementationType)
            {
                components.ConfigureComponent(implementationType, lifecycle);
                if (!descriptor.ServiceType.IsInterface && implementationType != descriptor.ServiceType)
                    RegisterFactoryMethod.MakeGenericMethod(descriptor.ServiceType).Invoke(null, [components, (Func<IServiceProvider, object>)(sp => sp.GetService(implementationType)!), lifecycle]);
            }
        }

        static readonly MethodInfo RegisterFactoryMethod = typeof(ServiceCollectionRegistration).GetMethod(nameof(RegisterFactory), BindingFlags.NonPublic | BindingFlags.Static)!;

        static void RegisterFactory<TService>(IConfigureComponents components, Func<IServiceProvider, object> factory, DependencyLifecycle lifecycle) where TService : class
            => components.ConfigureComponent(builder => (TService)factory(builder.ToServiceProvider()), lifecycle);
    }
}
