// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: resolving services from a pipeline context's Builder.
using NServiceBus.ObjectBuilder;

// In NServiceBus 8+ a behavior context's Builder is an IServiceProvider, from which the behaviors
// resolve what they need with GetRequiredService. In 7.0.1 it is an IBuilder over the endpoint's
// container, whose Build throws when the service is not registered, as GetRequiredService does.
// Declared outside any namespace, like the property it stands beside.
public static class NServiceBusContextBuilderServices
{
    public static T GetRequiredService<T>(this IBuilder builder) => builder.Build<T>();

    /// <summary>Hands an IServiceProvider over a 7.0.1 IBuilder to code written for the later form.</summary>
    public static IServiceProvider ToServiceProvider(this IBuilder builder) => new BuilderServiceProvider(builder);

    sealed class BuilderServiceProvider(IBuilder builder) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(IServiceProvider) ? this : builder.Build(serviceType);
    }
}
