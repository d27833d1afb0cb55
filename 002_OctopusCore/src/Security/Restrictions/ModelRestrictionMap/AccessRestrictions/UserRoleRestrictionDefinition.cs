/*
 * Declares the access rules for user roles. A conventional rule requires role-view permission to
 * view and role-edit permission to edit, create or delete. It is joined with And to the two custom
 * checks: the system-admin grant check and the escalation check.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserRoleRestrictionDefinition : SystemDocumentRestrictionDefinition<UserRole, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UserRole, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions
                .View(Permission.UserRoleView)
                .Edit(Permission.UserRoleEdit)
                .Create(Permission.UserRoleEdit)
                .Delete(Permission.UserRoleEdit))
            .And()
            .AddCustomRestriction<UserRoleMustNotIncludeSystemAdminForNonAdminRestriction>()
            .And()
            .AddCustomRestriction<UserRoleChangesMustNotEscalatePermissionsRestriction>();
    }
}
