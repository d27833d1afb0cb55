/*
 * Defines a system-scoped request with no parameters and its response, which wraps a single
 * dynamic extensions scripts resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DynamicExtensions.MessageContracts
{
    [MessageContract]
    public class GetDynamicExtensionsScriptsRequest :
        IRequest<GetDynamicExtensionsScriptsRequest, GetDynamicExtensionsScriptsResponse>,
        ISystemScoped
    {
    }

    [MessageContract]
    public class GetDynamicExtensionsScriptsResponse
    {
        protected GetDynamicExtensionsScriptsResponse()
        {
        }

        public GetDynamicExtensionsScriptsResponse(DynamicExtensionsScriptsResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Marked Required, yet null after the protected constructor until something assigns it.
        /// </summary>
        [Required] public DynamicExtensionsScriptsResource Resource { get; set; } = null!;
    }
}
