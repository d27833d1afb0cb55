/*
 * Experimental contracts for revoking a signing key by id; the response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[Experimental]
[MessageContract]
public class RevokeSigningKeyCommandV1 : ICommand<RevokeSigningKeyCommandV1, RevokeSigningKeyResponseV1>
{
    protected RevokeSigningKeyCommandV1()
    {
    }

    /// <summary>
    /// ToSigningKeyId returns null for null, empty or whitespace input, so such a string leaves Id
    /// null here.
    /// </summary>
    public RevokeSigningKeyCommandV1(string id)
    {
        this.Id = id.ToSigningKeyId();
    }

    [Required]
    public SigningKeyId Id { get; set; }
}

[Experimental]
[MessageContract]
public class RevokeSigningKeyResponseV1
{
    public RevokeSigningKeyResponseV1()
    {
    }
}
