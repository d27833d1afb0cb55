// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: an endpoint whose components live in a container the host builds (EndpointWithExternallyManagedContainer).
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.ObjectBuilder.Common;

namespace NServiceBus;

/// <summary>
/// An endpoint created with its components registered into the host's service collection, started
/// later with the service provider the host built from that collection.
/// </summary>
public interface IStartableEndpointWithExternallyManagedContainer
{
    Task<IEndpointInstance> Start(IServiceProvider builder, CancellationToken cancellationToken = default);

    /// <summary>The session of the endpoint, available once the endpoint has been started.</summary>
    Lazy<IMessageSession> MessageSession { get; }
}

public static class EndpointWithExternallyManagedContainer
{
    /// <summary>
    /// Creates the endpoint of <paramref name="configuration"/>, registering its components into
    /// <paramref name="serviceCollection"/>. 7.0.1 does the work: its container is set to one that
    /// registers into the collection and resolves from the provider given to Start, and the
    /// endpoint is created (which registers every component) here.
    /// </summary>
    public static IStartableEndpointWithExternallyManagedContainer Create(EndpointConfiguration configuration, IServiceCollection serviceCollection)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(serviceCollection);

        var container = new ServiceCollectionContainer(serviceCollection);
        configuration.UseContainer(container);
        var startable = Endpoint.Create(configuration).GetAwaiter().GetResult();
        return new StartableEndpointWithExternallyManagedContainer(startable, container);
    }

    sealed class StartableEndpointWithExternallyManagedContainer : IStartableEndpointWithExternallyManagedContainer
    {
        readonly IStartableEndpoint startable;
        readonly ServiceCollectionContainer container;
        IEndpointInstance? instance;

        public StartableEndpointWithExternallyManagedContainer(IStartableEndpoint startable, ServiceCollectionContainer container)
        {
            this.startable = startable;
            this.container = container;
            MessageSession = new Lazy<IMessageSession>(() =>
                instance ?? throw new InvalidOperationException("The message session is available once the endpoint has been started."));
        }

        public Lazy<IMessageSession> MessageSession { get; }

        public async Task<IEndpointInstance> Start(IServiceProvider builder, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(builder);
            cancellationToken.ThrowIfCancellationRequested();
            container.Provider = builder;
            instance = await startable.Start().ConfigureAwait(false);
            return instance;
        }
    }

    /// <summary>
    /// The 7.0.1 container seen over a service collection: components are registered into the
    /// collection (under their own type and the interfaces they implement), and resolved from the
    /// provider the host built from it.
    /// </summary>
    sealed class ServiceCollectionContainer : IContainer
    {
        readonly IServiceCollection services;
        readonly IServiceScope? scope;
        IServiceProvider? provider;

        public ServiceCollectionContainer(IServiceCollection services) => this.services = services;

        ServiceCollectionContainer(IServiceCollection services, IServiceScope scope)
        {
            this.services = services;
            this.scope = scope;
            provider = scope.ServiceProvider;
        }

        public IServiceProvider Provider
        {
            get => provider ?? throw new InvalidOperationException("The endpoint's components are resolved once the endpoint has been started with the host's service provider.");
            set => provider = value;
        }

        public object Build(Type typeToBuild) => Provider.GetRequiredService(typeToBuild);

        public IContainer BuildChildContainer() => new ServiceCollectionContainer(services, Provider.CreateScope());

        public IEnumerable<object> BuildAll(Type typeToBuild) => Provider.GetServices(typeToBuild).OfType<object>();

        public void Configure(Type component, DependencyLifecycle dependencyLifecycle)
        {
            if (HasComponent(component)) return;
            var lifetime = ToLifetime(dependencyLifecycle);
            services.Add(new ServiceDescriptor(component, component, lifetime));
            ForwardInterfaces(component, lifetime);
        }

        public void Configure<T>(Func<T> component, DependencyLifecycle dependencyLifecycle)
        {
            var componentType = typeof(T);
            if (HasComponent(componentType)) return;
            var lifetime = ToLifetime(dependencyLifecycle);
            services.Add(new ServiceDescriptor(componentType, _ => component()!, lifetime));
            ForwardInterfaces(componentType, lifetime);
        }

        public void RegisterSingleton(Type lookupType, object instance) =>
            services.Add(new ServiceDescriptor(lookupType, instance));

        public bool HasComponent(Type componentType) => services.Any(d => d.ServiceType == componentType);

        // The host's container owns the lifetimes of what it built.
        public void Release(object instance)
        {
        }

        public void Dispose() => scope?.Dispose();

        void ForwardInterfaces(Type componentType, ServiceLifetime lifetime)
        {
            foreach (var serviceType in componentType.GetInterfaces())
            {
                if (serviceType == typeof(IDisposable) || serviceType == typeof(IAsyncDisposable)) continue;
                services.Add(new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(componentType), lifetime));
            }
        }

        static ServiceLifetime ToLifetime(DependencyLifecycle dependencyLifecycle) => dependencyLifecycle switch
        {
            DependencyLifecycle.SingleInstance => ServiceLifetime.Singleton,
            DependencyLifecycle.InstancePerUnitOfWork => ServiceLifetime.Scoped,
            _ => ServiceLifetime.Transient
        };
    }
}
