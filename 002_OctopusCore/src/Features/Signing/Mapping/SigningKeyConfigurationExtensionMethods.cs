/*
 * Maps signing key configuration and its public key hosting location between the model types and
 * the message contract types. ToSigningKeyConfigurationResource copies the id and both day counts
 * and converts the hosting location through ToResource. ToModel converts a contract hosting
 * location back to the model enum.
 */
using Octopus.Core.Features.Configuration.Signing.MessageContracts;

namespace Octopus.Core.Features.Signing.Mapping;

public static class SigningKeyConfigurationExtensionMethods
{
    public static SigningKeyConfigurationResource ToSigningKeyConfigurationResource(this Model.Signing.SigningKeyConfiguration source)
    {
        var keyConfigResource = new SigningKeyConfigurationResource
        {
            Id = source.Id,
            ExpireAfterDays = source.ExpireAfterDays,
            RevokeAfterDays = source.RevokeAfterDays,
            PublicKeyHostingLocation = source.PublicKeyHostingLocation.ToResource()
        };

        return keyConfigResource;
    }

    public static PublicKeyHostingLocation ToResource(this Model.Signing.PublicKeyHostingLocation source)
    {
        // Any value other than Internal or External, such as an undefined value cast to the enum,
        // maps to Internal instead of throwing.
        var publicKeyHostingLocation = source switch
        {
            Model.Signing.PublicKeyHostingLocation.Internal => PublicKeyHostingLocation.Internal,
            Model.Signing.PublicKeyHostingLocation.External => PublicKeyHostingLocation.External,
            _ => PublicKeyHostingLocation.Internal
        };
        
        return publicKeyHostingLocation;
    }

    /// <summary>
    /// Uses the same fallback as ToResource, so Internal and External convert both ways and
    /// anything else becomes Internal.
    /// </summary>
    public static Model.Signing.PublicKeyHostingLocation ToModel(this PublicKeyHostingLocation source)
    {
        if (source == PublicKeyHostingLocation.Internal)
        {
            return Model.Signing.PublicKeyHostingLocation.Internal;
        }
        
        if (source == PublicKeyHostingLocation.External)
        {
            return Model.Signing.PublicKeyHostingLocation.External;
        }
        
        // Default to internal
        return Model.Signing.PublicKeyHostingLocation.Internal;
    }
}
