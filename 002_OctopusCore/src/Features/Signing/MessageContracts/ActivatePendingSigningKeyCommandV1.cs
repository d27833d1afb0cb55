/*
 * Contracts for activating a pending signing key. The command carries the key id, marked required,
 * and the response carries no data. The protected parameterless constructor leaves Id unset, and
 * only the public constructor assigns it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[MessageContract]
public class ActivatePendingSigningKeyCommandV1 : ICommand<ActivatePendingSigningKeyCommandV1, ActivatePendingSigningKeyResponseV1>
{
    protected ActivatePendingSigningKeyCommandV1()
    {
    }

    public ActivatePendingSigningKeyCommandV1(SigningKeyId id)
    {
        this.Id = id;
    }

    [Required]
    public SigningKeyId Id { get; set; }
}

[MessageContract]
public class ActivatePendingSigningKeyResponseV1
{
    public ActivatePendingSigningKeyResponseV1()
    {
    }
}
