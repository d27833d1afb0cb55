/*
 * Request and response for listing spaces at system scope. PartialName is the request's only input
 * and is optional, while the response requires the resulting collection of SpaceResource items.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class GetAllSpacesRequest : IRequest<GetAllSpacesRequest, GetAllSpacesResponse>, ISystemScoped
    {
        [Optional] public string PartialName { get; set; }
    }

    [MessageContract]
    public class GetAllSpacesResponse
    {
        protected GetAllSpacesResponse() { }

        /// <summary>
        /// The collection is stored as given, without being copied.
        /// </summary>
        public GetAllSpacesResponse(IReadOnlyCollection<SpaceResource> spaces)
        {
            Spaces = spaces;
        }

        [Required] public IReadOnlyCollection<SpaceResource> Spaces { get; set; }
    }
}
