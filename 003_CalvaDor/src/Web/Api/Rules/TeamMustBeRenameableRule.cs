/*
 * Vetoes a change to a team that cannot be renamed, but only when the submitted name differs from
 * the stored one. Other edits to such a team pass.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TeamMustBeRenameableRule : PersistenceRule<Team, TeamResource>
    {
        public override string Description { get { return "The built-in teams cannot be renamed."; } }

        protected override void BeforeMap(Team model, TeamResource resource, ISpecialRuleContext context)
        {
            if (!model.CanBeRenamed && model.Name != resource.Name)
            {
                context.VetoResponse = ErrorResponse.BadRequest(Description);
            }
        }
    }
}
