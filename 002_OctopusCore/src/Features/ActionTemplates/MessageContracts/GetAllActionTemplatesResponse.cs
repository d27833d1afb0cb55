/*
 * Response contract listing a space's action templates without paging.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetAllActionTemplatesResponse
{
    /// <summary>
    /// Defaults to an empty collection, so a response built by the protected constructor lists
    /// nothing instead of holding null.
    /// </summary>
    [Required]
    public IReadOnlyCollection<ActionTemplateResource> ActionTemplates { get; set; } = [];

    protected GetAllActionTemplatesResponse()
    {
    }

    public GetAllActionTemplatesResponse(IReadOnlyCollection<ActionTemplateResource> actionTemplates)
    {
        ActionTemplates = actionTemplates;
    }
}
