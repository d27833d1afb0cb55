/*
 * Maps a signing key model to its resource, taking the id through Id.Value and copying the
 * created, expired and activated timestamps as they are.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.Signing.Mapping;

public static class SigningKeyExtensionMethods
{
    public static SigningKeyResource ToSigningKeyResource(this SigningKey source)
    {
        var signingKeyResource = new SigningKeyResource
        {
            Id = source.Id.Value,
            Created = source.Created,
            Expired = source.Expired,
            Activated = source.Activated,
        };

        return signingKeyResource;
    }
}
