/*
 * Maps users, promoting identity, status and display fields to columns. Only Username is held
 * unique here; email uniqueness is checked in code by IsEmailAddressEmptyOrUnique.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class UserMap : DocumentMap<User>
    {
        public UserMap()
        {
            Column(m => m.Username);
            Column(m => m.EmailAddress);
            Column(m => m.IsActive);
            Column(m => m.IsService);
            Column(m => m.IdentificationToken);
            Column(m => m.ExternalIdentifiers);
            Column(m => m.DisplayName);
            Unique("UserUsernameUnique", "Username", "A user with this username already exists. Please provide a different username.");
        }
    }
}
