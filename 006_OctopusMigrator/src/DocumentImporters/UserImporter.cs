/*
 * Imports users without changing any that are already in the destination. An existing user is
 * returned untouched, and only new users are converted, with a blank display name filled from the
 * username.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class UserImporter : ConventionBasedImporter<User, UserValidator>
    {
        protected override User Convert(ImportedDocument source, ImportContext context, string id, User existing)
        {
            if (existing != null)
            {
                // We don't want to fiddle with users.
                return existing;
            }

            // Passes null for existing because this path runs only when there is no existing user.
            var destination = base.Convert(source, context, id, null);

            if (string.IsNullOrWhiteSpace(destination.DisplayName))
                destination.DisplayName = destination.Username;

            return destination;
        }
    }
}
