/*
 * An NServiceBus endpoint that can report whether it is enabled and register services in an
 * Autofac ContainerBuilder. It starts into an IEndpointInstance from a service provider and can
 * recreate its configuration. MessageSession is Lazy, so it is created on first access.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NServiceBus;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public interface IConfiguredEndpoint
    {
        bool IsEnabled { get; }
        void ConfigureContainer(ContainerBuilder builder);
        Task<IEndpointInstance> Start(IServiceProvider builder, CancellationToken cancellationToken = default);
        void RecreateEndpointConfiguration();
        Lazy<IMessageSession> MessageSession { get; }
    }
}
