/*
 * Resource shape for a signing key: a non-nullable creation time plus nullable expiry and
 * activation times, on top of Resource.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Signing.MessageContracts;

[MessageContract]
public class SigningKeyResource : Resource
{
    public SigningKeyResource()
    {
    }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset? Expired { get; set; }

    public DateTimeOffset? Activated { get; set; }
}
