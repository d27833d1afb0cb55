/*
 * Defines a system-scoped request with no parameters and its response, which wraps a single
 * dynamic extensions features values resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.DynamicExtensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.DynamicExtensions.MessageContracts
{
    [MessageContract]
    public class GetDynamicExtensionsFeaturesValuesRequest : IRequest<GetDynamicExtensionsFeaturesValuesRequest, GetDynamicExtensionsFeaturesValuesResponse>,
        ISystemScoped
    {
    }

    [MessageContract]
    public class GetDynamicExtensionsFeaturesValuesResponse
    {
        protected GetDynamicExtensionsFeaturesValuesResponse()
        {
        }

        public GetDynamicExtensionsFeaturesValuesResponse(DynamicExtensionsFeaturesValuesResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Marked Required, yet it stays null after the protected constructor until something
        /// assigns it.
        /// </summary>
        [Required] public DynamicExtensionsFeaturesValuesResource Resource { get; set; } = null!;
    }
}
