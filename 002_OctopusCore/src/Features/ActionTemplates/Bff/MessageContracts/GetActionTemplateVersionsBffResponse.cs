/*
 * Carries the action template's version numbers as an int array; the protected empty constructor
 * leaves Versions to be set through its setter.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.ActionTemplates.Bff.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.Bff.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionsBffResponse
{
    public GetActionTemplateVersionsBffResponse(int[] versions)
    {
        Versions = versions;
    }

    protected GetActionTemplateVersionsBffResponse()
    {
    }

    [Required] public int[] Versions { get; set; } = null!;
}
