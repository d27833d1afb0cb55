/*
 * Maps SSH key pair accounts between model and resource. On update it passes the existing
 * account's secrets to ToSensitiveStringOrExisting.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts;

internal class SshKeyPairAccountDetailsMapper : IMapAccountDetails
{
    public AccountDetailsResource MapToResource(AccountDetails source)
    {
        // Direct cast; any other account type throws InvalidCastException.
        var sourceSshKeyPairAccountDetails = (SshKeyPairAccountDetails)source;
        // The username is trimmed without a null check here, so a model with a null username
        // throws NullReferenceException.
        return new SshKeyPairAccountResource
        {
            Username = sourceSshKeyPairAccountDetails.Username.Trim(),
            PrivateKeyFile = sourceSshKeyPairAccountDetails.PrivateKeyFile.ToSensitiveValue(),
            PrivateKeyPassphrase = sourceSshKeyPairAccountDetails.PrivateKeyPassphrase.ToSensitiveValue()
        };
    }

    public AccountDetails CreateModel(AccountDetailsResource source, AccountDetails existing)
    {
        var sourceSshKeyPairAccountResource = (SshKeyPairAccountResource)source;
        // Null when there is no existing account or it is another type; in that case the fallback
        // passed for each secret is null.
        var existingSshKeyPairAccountDetails = existing as SshKeyPairAccountDetails;
        // Unlike MapToResource, a null username stays null here instead of throwing.
        return new SshKeyPairAccountDetails
        {
            Username = sourceSshKeyPairAccountResource.Username?.Trim(),
            PrivateKeyFile =
                sourceSshKeyPairAccountResource.PrivateKeyFile.ToSensitiveStringOrExisting(existingSshKeyPairAccountDetails?.PrivateKeyFile),
            PrivateKeyPassphrase =
                sourceSshKeyPairAccountResource.PrivateKeyPassphrase.ToSensitiveStringOrExisting(existingSshKeyPairAccountDetails?.PrivateKeyPassphrase)
        };
    }
}
