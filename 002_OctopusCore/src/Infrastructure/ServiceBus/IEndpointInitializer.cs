/*
 * Starts and stops the service bus endpoints as a group, optionally with extra Autofac modules and
 * a ServiceMode. It also starts, stops or reports the status of a single endpoint by name.
 * INsbEndpointSelector tracks which configured endpoints have started and picks one to publish
 * from.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Autofac;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public interface IEndpointInitializer
    {
        Task Start(CancellationToken cancellationToken);
        Task Start(IReadOnlyCollection<Module> additionalModules, ServiceMode serviceMode, CancellationToken cancellationToken);
        Task Stop(CancellationToken cancellationToken);

        Task<EndpointStatus> StartEndpoint(string endpointName, CancellationToken cancellationToken);
        Task<EndpointStatus> StopEndpoint(string endpointName, CancellationToken cancellationToken);
        EndpointStatus GetEndpointStatus(string endpointName);
        List<EndpointStatus> GetAllEndpointStatuses();
    }
    
    public interface INsbEndpointSelector
    {
        void DeregisterStartedEndpoint(IConfiguredEndpoint endpoint);
        void RegisterStartedEndpoint(IConfiguredEndpoint endpoint);
        /// <summary>
        /// The nullable result lets the selector report that no endpoint is available to publish
        /// from.
        /// </summary>
        IConfiguredEndpoint? SelectEndpointToPublishFrom();
    }
}
