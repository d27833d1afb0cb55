/*
 * Defines the reply to SubmitInterruptionCommand, wrapping one required InterruptionResource set
 * by the public constructor; the protected constructor leaves it unset.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class SubmitInterruptionResponse
{
    protected SubmitInterruptionResponse()
    {
    }

    public SubmitInterruptionResponse(InterruptionResource resource)
    {
        Resource = resource;
    }

    [Required] public InterruptionResource Resource { get; set; }
}
