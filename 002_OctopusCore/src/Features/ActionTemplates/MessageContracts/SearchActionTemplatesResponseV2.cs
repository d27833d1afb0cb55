/*
 * Response contract shared by the space-scoped and system-scoped V2 search requests, holding
 * ActionTemplateSearchResource items.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class SearchActionTemplatesResponseV2
{
    protected SearchActionTemplatesResponseV2() {}

    public SearchActionTemplatesResponseV2(IReadOnlyCollection<ActionTemplateSearchResource> actionTemplates)
    {
        ActionTemplates = actionTemplates;
    }
    
    /// <summary>
    /// Has no default, so it is null after the protected constructor.
    /// </summary>
    [Required]
    public IReadOnlyCollection<ActionTemplateSearchResource> ActionTemplates { get; set; }
}
