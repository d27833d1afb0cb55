/*
 * Base for endpoint resources, each of which states its CommunicationStyle.
 */
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Data.Resources;

namespace Octopus.Core.Resources.Endpoints
{
    public abstract class EndpointResource : Resource
    {
        public abstract CommunicationStyle CommunicationStyle { get; }
    }
}
