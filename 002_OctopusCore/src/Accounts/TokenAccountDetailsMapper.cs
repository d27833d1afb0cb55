/*
 * Maps token accounts between model and resource. On update it hands the existing token to
 * ToSensitiveStringOrExisting.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts
{
    internal class TokenAccountDetailsMapper : IMapAccountDetails
    {
        public AccountDetailsResource MapToResource(AccountDetails source)
        {
            // Direct cast; any other account type throws InvalidCastException.
            var sourceTokenAccountDetails = (TokenAccountDetails)source;
            return new TokenAccountResource
            {
                Token = sourceTokenAccountDetails.Token.ToSensitiveValue()
            };
        }

        public AccountDetails CreateModel(AccountDetailsResource source, AccountDetails existing)
        {
            var sourceTokenAccountResource = (TokenAccountResource)source;
            // Null when there is no existing account or it is not a token account, which makes the
            // fallback null.
            var existingTokenAccountDetails = existing as TokenAccountDetails;
            return new TokenAccountDetails(
                sourceTokenAccountResource.Token.ToSensitiveStringOrExisting(existingTokenAccountDetails?.Token));

        }
    }
}
