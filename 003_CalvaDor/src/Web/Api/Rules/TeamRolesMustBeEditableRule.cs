/*
 * Persistence rule for teams whose description concerns the administrator team's roles; its
 * BeforeMap hook takes no action and sets no veto.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TeamRolesMustBeEditableRule : PersistenceRule<Team, TeamResource>
    {
        public override string Description { get { return "Roles, projects, tenants and environments assigned to the Octopus Administrator team cannot be changed."; } }

        protected override void BeforeMap(Team model, TeamResource resource, ISpecialRuleContext context)
        {
        }
    }
}
