/*
 * Response message that carries the CalvaDorNodeResource of the modified node. The protected
 * constructor leaves Resource unset until it is assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class ModifyCalvaDorNodeResponse
{
    protected ModifyCalvaDorNodeResponse() { }

    public ModifyCalvaDorNodeResponse(CalvaDorNodeResource resource)
    {
        Resource = resource;
    }

    [Required]
    public CalvaDorNodeResource Resource { get; set; }
}
