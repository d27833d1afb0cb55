/*
 * Defines the reply to TakeResponsibilityForInterruptionCommand, wrapping the required
 * UserResource that the handler builds for the user now recorded as responsible.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class TakeResponsibilityForInterruptionResponse
{
    protected TakeResponsibilityForInterruptionResponse()
    {
    }

    public TakeResponsibilityForInterruptionResponse(UserResource resource)
    {
        Resource = resource;
    }
    
    [Required] public UserResource Resource { get; set; }
}
