/*
 * Response contract returning action template search results as ActionTemplateSearchResource
 * items, the type the mapping extension methods build.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class SearchActionTemplatesResponse
    {
        protected SearchActionTemplatesResponse(){}

        public SearchActionTemplatesResponse(IReadOnlyCollection<ActionTemplateSearchResource> actionTemplates)
        {
            ActionTemplates = actionTemplates;
        }
        
        /// <summary>
        /// No empty default is set, so the collection is null after the protected constructor.
        /// </summary>
        [Required]
        public IReadOnlyCollection<ActionTemplateSearchResource> ActionTemplates { get; set; }
    }
}
