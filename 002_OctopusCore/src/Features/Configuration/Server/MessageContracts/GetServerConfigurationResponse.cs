/*
 * Returns the server configuration resource, which holds the server URI. The protected constructor
 * leaves Resource unset for derived types.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Server.MessageContracts
{
    [MessageContract]
    public class GetServerConfigurationResponse
    {
        protected GetServerConfigurationResponse()
        {
        }

        public GetServerConfigurationResponse(ServerConfigurationResource resource)
        {
            Resource = resource;
        }

        [Required]
        public ServerConfigurationResource Resource { get; set; }
    }
}
