/*
 * Before mapping, vetoes the operation with a bad request when the user record being handled has
 * the same Id as the current principal.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotDeleteYourselfRule : PersistenceRule<User, UserResource>
    {
        public override string Description { get { return "You cannot delete your own account."; } }

        protected override void BeforeMap(User model, UserResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);
            // Plain string equality, so this Id match is case-sensitive.
            if (model.Id == Infrastructure.Security.OctopusPrincipal.Current.Id)
                context.VetoResponse = ErrorResponse.BadRequest("You cannot delete your own account. You will need to ask an Octopus Administrator to delete your account.");
        }
    }
}
