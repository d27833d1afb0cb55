/*
 * Tracks which service-bus endpoints are started, keeping one slot per endpoint kind. It chooses
 * one of them to publish from. The register and deregister calls pick the slot by the endpoint's
 * runtime type.
 */
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.MessageBus.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;

namespace CalvaDor.ExecutionsV2.Infrastructure
{
    public class NsbEndpointSelector : INsbEndpointSelector
    {
        /// <summary>
        /// One slot per endpoint kind; a later registration of the same kind replaces the earlier
        /// one.
        /// </summary>
        IConfiguredEndpoint? coreConfiguredEndpoint;
        IConfiguredEndpoint? messageBusConfiguredEndpoint;
        IConfiguredEndpoint? executionsConfiguredEndpoint;
        public void DeregisterStartedEndpoint(IConfiguredEndpoint endpoint)
        {
            // Matched by type only, so deregistering any endpoint of a kind clears that slot even
            // if a different instance was registered; endpoints of other types are ignored.
            switch (endpoint)
            {
                case CoreConfiguredEndpoint:
                    coreConfiguredEndpoint = null; 

                    break;
                case ExecutionsConfiguredEndpoint:
                    executionsConfiguredEndpoint = null; 
                    break;
                case MessageBusConfiguredEndpoint:
                    messageBusConfiguredEndpoint = null;
                    break;
            }
        }

        public void RegisterStartedEndpoint(IConfiguredEndpoint endpoint)
        {
            switch (endpoint)
            {
                case CoreConfiguredEndpoint:
                    coreConfiguredEndpoint = endpoint; 

                    break;
                case ExecutionsConfiguredEndpoint:
                    executionsConfiguredEndpoint = endpoint; 
                    break;
                case MessageBusConfiguredEndpoint:
                    messageBusConfiguredEndpoint = endpoint;
                    break;
            }
        }

        public IConfiguredEndpoint SelectEndpointToPublishFrom()
        {
            // Fixed preference: core first, then executions, then message bus. For example, with
            // only executions and message bus started, the executions endpoint is chosen. With
            // none started, it throws.
            return coreConfiguredEndpoint ?? 
                   executionsConfiguredEndpoint ?? 
                   messageBusConfiguredEndpoint ?? 
                   throw new InvalidOperationException("There are no started endpoints configured.");
        }
    }
}
