/*
 * Contracts for generating a pending signing key. The command has no fields, and the response
 * returns the id of the generated key, marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Signing.MessageContracts;

[MessageContract]
public class GeneratePendingSigningKeyCommandV1 : ICommand<GeneratePendingSigningKeyCommandV1, GeneratePendingSigningKeyResponseV1>
{
}

[MessageContract]
public class GeneratePendingSigningKeyResponseV1
{
    public GeneratePendingSigningKeyResponseV1(SigningKeyId id)
    {
        this.Id = id;
    }

    protected GeneratePendingSigningKeyResponseV1()
    {
    }

    [Required]
    public SigningKeyId Id { get; set; }
}
