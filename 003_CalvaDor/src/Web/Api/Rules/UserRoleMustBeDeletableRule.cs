/*
 * Before mapping, sets a BadRequest veto carrying the Description text whenever the user role's
 * CanBeDeleted flag is false.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    internal class UserRoleMustBeDeletableRule : PersistenceRule<UserRole, UserRoleResource>
    {
        public override string Description => "The built-in teams cannot be deleted.";

        protected override void BeforeMap(UserRole model, UserRoleResource resource, ISpecialRuleContext context)
        {
            if (!model.CanBeDeleted)
                context.VetoResponse = ErrorResponse.BadRequest(Description);
        }
    }
}
