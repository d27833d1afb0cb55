/*
 * Decides whether a configured endpoint should start under a given ServiceMode.
 */
namespace Octopus.Core.Infrastructure.ServiceBus
{
    public interface INsbEndpointServiceModeRegister
    {
        bool ShouldEndpointStartInServiceMode(ServiceMode serviceMode, IConfiguredEndpoint configuredEndpoint);
    }
}
