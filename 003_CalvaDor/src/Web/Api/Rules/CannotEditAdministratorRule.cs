/*
 * Vetoes, before mapping, any change to the user role with Id "userroles-systemadministrator",
 * answering with a bad request that carries Description.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotEditAdministratorRule : PersistenceRule<UserRole, UserRoleResource>
    {
        public override string Description { get { return "The built-in system administrator role can't be edited."; } }

        protected override void BeforeMap(UserRole model, UserRoleResource resource, ISpecialRuleContext context)
        {
            // Case is ignored, so differently cased Ids are blocked too.
            if ("userroles-systemadministrator".Equals(model.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                context.VetoResponse = ErrorResponse.BadRequest(Description);
            }
        }
    }
}
