/*
 * Converts an imported team by remapping every referenced user, role, project, environment, tenant
 * and tenant tag id to its destination id through the shared identity map. When the import merges
 * into an existing team, that team's members and roles are added back, so they stay alongside the
 * imported ones.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class TeamImporter : ConventionBasedImporter<Team, TeamValidator>
    {
        protected override Team Convert(ImportedDocument source, ImportContext context, string id, Team existing)
        {
            var destination = base.Convert(source, context, id, existing);

            context.IdentityMap.Remap(destination.MemberUserIds);
            context.IdentityMap.Remap(destination.UserRoleIds);
            context.IdentityMap.Remap(destination.ProjectIds);
            context.IdentityMap.Remap(destination.EnvironmentIds);
            context.IdentityMap.Remap(destination.TenantIds);
            // Tenant tags go through the optional remap, unlike the other id lists.
            context.IdentityMap.RemapOptional(destination.TenantTags);

            // Do not clobber super-roles
            if (existing != null)
            {
                destination.MemberUserIds.AddRange(existing.MemberUserIds);
                destination.UserRoleIds.AddRange(existing.UserRoleIds);
            }

            return destination;
        }
    }
}
