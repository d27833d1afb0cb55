/*
 * Contracts for listing every icon: an empty system-scoped request, and a response that holds the
 * icons under the JSON name icons.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Icons;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Icons.MessageContracts
{
    [MessageContract]
    public class GetAllIconsRequest : IRequest<GetAllIconsRequest, GetAllIconsResponse>, ISystemScoped
    {
    }
    
    [MessageContract]
    public class GetAllIconsResponse
    {
        public GetAllIconsResponse(IEnumerable<IconDetail> icons)
        {
            // ToList copies the sequence into a new list; a null argument throws.
            Icons = icons.ToList();
        }

        /// <summary>
        /// This parameterless constructor leaves Icons as the empty list from its initializer.
        /// </summary>
        protected GetAllIconsResponse()
        {
        }

        [Required]
        [JsonProperty("icons")]
        public List<IconDetail> Icons { get; set; } = new List<IconDetail>();
    }
}
