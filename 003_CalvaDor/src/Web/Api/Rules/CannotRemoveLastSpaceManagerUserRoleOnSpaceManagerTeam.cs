/*
 * Checks a scoped user role after mapping and before storing, and only for teams whose id starts
 * with the Space Manager prefix. It vetoes with a 400 Bad Request when this role is the team's
 * only space manager role in its space.
 */
using System;
using System.Linq;
using Octopus.Core;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotRemoveLastSpaceManagerUserRoleOnSpaceManagerTeam : PersistenceRule<ScopedUserRole, ScopedUserRoleResource>
    {
        public override string Description => "The Space Manager Team must have a Space Manager User Role";
        public IOctopusRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(ScopedUserRole model, ScopedUserRoleResource resource, ISpecialRuleContext context)
        {
            if (!model.TeamId.StartsWith(Team.SpaceManagersTeamIdPrefix)) return;

            // The query runs with all permissions, so the caller's own rights cannot hide roles
            // from the list. It is limited to the model's space.
            var teamSpaceManagerRoles = Transaction.AsUserWithAllPermissions()
                .ForSpace(model.SpaceId)
                .Query<ScopedUserRole>()
                .Where(sur => sur.TeamId == model.TeamId
                           && sur.UserRoleId == "userroles-spacemanager")
                .ToList();

            // Example: one matching role whose Id equals this model's Id is vetoed. Two roles, or
            // one role with a different Id, pass.
            if (teamSpaceManagerRoles.Count == 1 && teamSpaceManagerRoles.Single().Id == model.Id)
            {
                context.VetoResponse = ErrorResponse.BadRequest(new[] { Description });
            }
        }
    }
}
