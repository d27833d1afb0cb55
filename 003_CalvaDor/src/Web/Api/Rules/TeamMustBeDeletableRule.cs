/*
 * Vetoes any change to a team whose model reports it cannot be deleted, using the description as
 * the error message.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TeamMustBeDeletableRule : PersistenceRule<Team, TeamResource>
    {
        public override string Description { get { return "The built-in teams cannot be deleted."; } }

        protected override void BeforeMap(Team model, TeamResource resource, ISpecialRuleContext context)
        {
            if (!model.CanBeDeleted)
            {
                context.VetoResponse = ErrorResponse.BadRequest(Description);
            }
        }
    }
}
