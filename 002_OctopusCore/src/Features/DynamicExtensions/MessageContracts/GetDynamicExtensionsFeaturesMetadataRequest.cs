/*
 * Defines a system-scoped request with no parameters and its response, which wraps a single
 * dynamic extensions features metadata resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DynamicExtensions.MessageContracts
{
    [MessageContract]
    public class GetDynamicExtensionsFeaturesMetadataRequest : IRequest<GetDynamicExtensionsFeaturesMetadataRequest, GetDynamicExtensionsFeaturesMetadataResponse>,
        ISystemScoped
    {
    }

    [MessageContract]
    public class GetDynamicExtensionsFeaturesMetadataResponse
    {
        protected GetDynamicExtensionsFeaturesMetadataResponse()
        {
        }

        public GetDynamicExtensionsFeaturesMetadataResponse(DynamicExtensionsFeaturesMetadataResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Marked Required, yet the null-forgiving default leaves it null after the protected
        /// constructor until something assigns it.
        /// </summary>
        [Required] public DynamicExtensionsFeaturesMetadataResource Resource { get; set; } = null!;
    }
}
