/*
 * Registers the rules for ScopedUserRole documents in space partitions. A conventional restriction
 * gates viewing on TeamView, and editing, creating and deleting on TeamEdit, with no further
 * scoping. It is chained to a custom restriction that vetoes creates or updates granting more
 * access than the caller holds.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

namespace Octopus.Core.Modules.Restrictions_Definitions
{
    public class ScopedUserRoleSpaceRestrictionDefinition : SpaceDocumentRestrictionDefinition<ScopedUserRole, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISpaceRestrictionBuilder<ScopedUserRole, string> restrictionBuilder)
            => restrictionBuilder.AddConventionalRestriction(conventions =>
                      conventions
                          .View(Permission.TeamView)
                          .Edit(Permission.TeamEdit)
                          .Create(Permission.TeamEdit)
                          .Delete(Permission.TeamEdit), scoping => scoping.NotScoped())
                  .And()
                  .AddCustomRestriction<SpaceScopedUserRoleChangesMustNotEscalatePermissionsRestriction>();
    }
}
