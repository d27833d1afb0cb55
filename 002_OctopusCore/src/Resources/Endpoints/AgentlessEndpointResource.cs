/*
 * Abstract base for endpoint resources that adds nothing to EndpointResource.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public abstract class AgentlessEndpointResource : EndpointResource
    {
        protected AgentlessEndpointResource()
        {
        }
    }
}
