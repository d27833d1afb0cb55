/*
 * Asks for the machine at a given host to be discovered as a worker in a space. Port, endpoint
 * type and proxy are optional hints, and the answer is a DiscoverWorkerResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class DiscoverWorkerRequest : IRequest<DiscoverWorkerRequest, DiscoverWorkerResponse>, ISpaceScoped
    {
        protected DiscoverWorkerRequest() {}

        public DiscoverWorkerRequest(SpaceId spaceId, string host)
        {
            SpaceId = spaceId;
            Host = host;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The error text tells callers to supply this value as a URI parameter named host.
        /// </summary>
        [Required(ErrorMessage = "The hostname of the machine to discover must be supplied as URI parameter named 'host'.")]
        public string Host { get; set; }

        [Optional]
        public int? Port { get; set; }

        [Optional]
        public DiscoverableEndpointType Type { get; set; }

        [Optional]
        public ProxyId ProxyId { get; set; }
    }
}
