/*
 * Maps username and password accounts between model and resource, trimming the username. On update
 * it hands the existing password to ToSensitiveStringOrExisting.
 */
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts
{
    internal class UsernamePasswordAccountDetailsMapper : IMapAccountDetails
    {
        public AccountDetailsResource MapToResource(AccountDetails source)
        {
            // Direct cast; any other account type throws InvalidCastException.
            var sourceUsernamePasswordAccountDetails = (UsernamePasswordAccountDetails)source;
            // A null username stays null; " admin " becomes "admin".
            return new UsernamePasswordAccountResource
            {
                Username = sourceUsernamePasswordAccountDetails.Username?.Trim(),
                Password = sourceUsernamePasswordAccountDetails.Password.ToSensitiveValue()
            };
        }

        public AccountDetails CreateModel(AccountDetailsResource source, AccountDetails existing)
        {
            var sourceUsernamePasswordAccountResource = (UsernamePasswordAccountResource)source;
            // Null when no existing account is given or it is another type, so the password
            // fallback is null.
            var existingUsernamePasswordAccountDetails = existing as UsernamePasswordAccountDetails;
            return new UsernamePasswordAccountDetails
            {
                Username = sourceUsernamePasswordAccountResource.Username?.Trim(),
                Password = sourceUsernamePasswordAccountResource.Password.ToSensitiveStringOrExisting(
                    existingUsernamePasswordAccountDetails?.Password)
            };
        }
    }
}
