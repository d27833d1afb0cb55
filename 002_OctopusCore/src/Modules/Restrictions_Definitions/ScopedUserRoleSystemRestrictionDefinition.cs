/*
 * System-partition counterpart of the space definition. It uses the same TeamView and TeamEdit
 * convention, passed without a scoping argument, and chains the system variant of the
 * non-escalation restriction. A ScopedUserRole saved at system level therefore goes through the
 * same surface-area check as one saved in a space.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

namespace Octopus.Core.Modules.Restrictions_Definitions
{
    public class ScopedUserRoleSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<ScopedUserRole, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<ScopedUserRole, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(conventions =>
                      conventions
                          .View(Permission.TeamView)
                          .Edit(Permission.TeamEdit)
                          .Create(Permission.TeamEdit)
                          .Delete(Permission.TeamEdit))
                  .And()
                  .AddCustomRestriction<SystemScopedUserRoleChangesMustNotEscalatePermissionsRestriction>();
    }
}
