/*
 * Decides whether a configured endpoint starts under a given service mode. Full starts every
 * endpoint, Executions starts only the four execution endpoint types, Modelling starts only
 * message-bus and core endpoints, and any other mode starts none.
 */
using Octopus.Core;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.MessageBus.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;

// ReSharper disable CheckNamespace
namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class NsbEndpointServiceModeRegister : INsbEndpointServiceModeRegister
    {
        public bool ShouldEndpointStartInServiceMode(
            ServiceMode serviceMode,
            IConfiguredEndpoint configuredEndpoint)
        {
            // Type patterns also match subclasses of the listed endpoint types. A new endpoint
            // type starts only in Full mode unless it is added to one of these lists.
            return serviceMode switch
            {
                ServiceMode.Full => true,
                ServiceMode.Executions => configuredEndpoint is ExecutionsConfiguredEndpoint
                                                or LowDbUsageExecutionsConfiguredEndpoint
                                                or AtMostOnceExecutionsConfiguredEndpoint
                                                or LongRunningNetworkBoundAtMostOnceConfiguredEndpoint,
                ServiceMode.Modelling => configuredEndpoint is MessageBusConfiguredEndpoint
                    or CoreConfiguredEndpoint,
                _ => false
            };
        }
    }
}
