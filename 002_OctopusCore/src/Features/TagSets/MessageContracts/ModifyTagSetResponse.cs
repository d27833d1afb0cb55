using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TagSets.MessageContracts;

/// <summary>
/// The reply to ModifyTagSetCommand, holding one required tag set resource.
/// </summary>
[MessageContract]
public class ModifyTagSetResponse
{
    protected ModifyTagSetResponse()
    {
    }

    public ModifyTagSetResponse(TagSetResource resource)
    {
        Resource = resource;
    }

    [Required] public TagSetResource Resource { get; set; }
}
