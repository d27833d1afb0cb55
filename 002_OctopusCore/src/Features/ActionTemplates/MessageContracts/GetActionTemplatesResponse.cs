/*
 * Response contract returning action templates as a ResourceCollection, the response paired with
 * the pageable GetActionTemplatesRequest.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplatesResponse
{
    protected GetActionTemplatesResponse()
    {
    }

    /// <summary>
    /// Stores the given collection; the protected constructor leaves it null.
    /// </summary>
    public GetActionTemplatesResponse(ResourceCollection<ActionTemplateResource> actionTemplates)
    {
        ActionTemplates = actionTemplates;
    }

    [Required] public ResourceCollection<ActionTemplateResource> ActionTemplates { get; set; }
}
