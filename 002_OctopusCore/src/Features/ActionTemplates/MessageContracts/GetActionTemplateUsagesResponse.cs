/*
 * Response contract carrying the usages found for an action template.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateUsagesResponse
    {   
        /// <summary>
        /// Defaults to an empty collection, so a response built by the protected constructor holds
        /// no null list.
        /// </summary>
        [Required]
        public IReadOnlyCollection<ActionTemplateUsageResource> ActionTemplateUsageResources { get; set; } = [];
        
        protected GetActionTemplateUsagesResponse()
        {
        }

        public GetActionTemplateUsagesResponse(IReadOnlyCollection<ActionTemplateUsageResource> actionTemplateUsageResources)
        {
            ActionTemplateUsageResources = actionTemplateUsageResources;
        }
    }
}
