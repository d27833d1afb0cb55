/*
 * Request contract for searching action templates in a space, optionally narrowed by Type,
 * answered with SearchActionTemplatesResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class SearchActionTemplatesRequest: IRequest<SearchActionTemplatesRequest, SearchActionTemplatesResponse>
    {
        protected SearchActionTemplatesRequest(){}

        public SearchActionTemplatesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        /// <summary>
        /// Optional and stays null when not set, even though it is declared without a nullable
        /// annotation.
        /// </summary>
        [Optional]
        public string Type { get; set; }
    }
}
