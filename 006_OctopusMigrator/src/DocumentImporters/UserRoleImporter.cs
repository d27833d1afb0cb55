/*
 * Imports user roles. When the role already exists, the result's space and system permissions are
 * the union of the imported and existing ones, so a merge keeps every permission the destination
 * role had.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class UserRoleImporter : ConventionBasedImporter<UserRole, UserRoleValidator>
    {
        protected override UserRole Convert(ImportedDocument source, ImportContext context, string id, UserRole existing)
        {
            var destination = base.Convert(source, context, id, existing);
            if (existing != null)
            {
                destination.ChangeSpacePermissions(destination.GetSpacePermissions().Union(existing.GetSpacePermissions()));
                destination.ChangeSystemPermissions(destination.GetSystemPermissions().Union(existing.GetSystemPermissions()));
            }

            return destination;
        }
    }
}
