/*
 * Wraps the single action template resource returned for GetActionTemplateByIdRequest. The
 * protected constructor leaves it unset, so only the public constructor fills it.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateByIdResponse
{
    protected GetActionTemplateByIdResponse()
    {
    }

    public GetActionTemplateByIdResponse(ActionTemplateResource actionTemplate)
    {
        ActionTemplate = actionTemplate;
    }

    [Required]
    public ActionTemplateResource ActionTemplate { get; set; }
}
