// Stand-in for the NServiceBus 8+ service registration forms (RegisterComponents hands an IServiceCollection there) that the served NServiceBus 7.0.1 lacks: written from this program's calls.
using NServiceBus.ObjectBuilder;

namespace NServiceBus
{
    /// <summary>
    /// The IServiceCollection registration forms, made on 7.0.1's IConfigureComponents: a
    /// singleton is built once for the endpoint, a scoped service once per message (unit of work).
    /// The factory is handed the endpoint's container as an IServiceProvider.
    /// </summary>
    public static class ConfigureComponentsServiceForms
    {
        public static IConfigureComponents AddSingleton<TService>(this IConfigureComponents components, Func<IServiceProvider, TService> implementationFactory)
        {
            ArgumentNullException.ThrowIfNull(implementationFactory);
            components.ConfigureComponent(builder => implementationFactory(builder.ToServiceProvider()), DependencyLifecycle.SingleInstance);
            return components;
        }

        public static IConfigureComponents AddScoped<TService>(this IConfigureComponents components, Func<IServiceProvider, TService> implementationFactory)
        {
            ArgumentNullException.ThrowIfNull(implementationFactory);
            components.ConfigureComponent(builder => implementationFactory(builder.ToServiceProvider()), DependencyLifecycle.InstancePerUnitOfWork);
            return components;
        }
    }
}
