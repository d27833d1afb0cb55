/*
 * Blocks a change that would leave a Space Managers team without its Space Manager role. It only
 * acts on teams whose id starts with the Space Managers prefix. Before the edited role is stored,
 * it reads this team's stored Space Manager role records in the model's space. It vetoes the
 * request when the record being edited is the only such record and its new role id differs.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class CannotChangeLastSpaceManagerRoleOnSpaceManagerTeam : PersistenceRule<ScopedUserRole, ScopedUserRoleResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public override string Description => "The Space Manager Team must have a Space Manager User Role";

        protected override void AfterMapBeforeStore(ScopedUserRole model, ScopedUserRoleResource resource, ISpecialRuleContext context)
        {
            // Teams outside the Space Managers prefix are never checked.
            if (!model.TeamId.StartsWith(Team.SpaceManagersTeamIdPrefix)) return;

            // The query reads stored rows, so the record being edited still shows its old role id.
            // For example, if the team has one Space Manager record and the request changes that
            // record to another role, the list holds that record and the veto applies.
            var userRoles = Transaction
                .AsUserWithAllPermissions()
                .ForSpace(model.SpaceId)
                .Query<ScopedUserRole>()
                .Where(sur => sur.TeamId == model.TeamId && sur.UserRoleId == "userroles-spacemanager")
                .ToList();

            // With two or more Space Manager records, any one of them may change, because one
            // still remains.
            if (userRoles.Count == 1 && userRoles.Single().Id == model.Id && model.UserRoleId != "userroles-spacemanager")
            {
                context.VetoResponse = ErrorResponse.BadRequest(Description);
            }
        }
    }
}
