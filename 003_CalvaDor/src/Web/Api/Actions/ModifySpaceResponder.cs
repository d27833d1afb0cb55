/*
 * Updates an existing space from the request body and keeps its space-manager roles, its Space
 * Managers team membership and the auth cache in step. Checks run before any write: the body is
 * present, the id is present, the space's own Space Managers team is still listed, the model is
 * valid, and the IDs pass SpaceResourceValidator. One transaction then loads the space, applies
 * the request, and grants or revokes the space-manager role for teams added to or removed from the
 * list. It also replaces the Space Managers team members, stores an audit event and saves the
 * space. After Commit the auth cache is invalidated.
 */
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Nevermore;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;
using CalvaDor.Web.Mapping;
using Octopus.Data;
using Octopus.Data.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ModifySpaceResponder : CustomActionResponder<ModifySpaceResponder>
    {
        protected override Permission ActionLevelPermission => Permission.None;

        static readonly BadRequestRegistration badRequest = RegisterBadRequest("Request has bad data");
        static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        static readonly OctopusJsonRegistration<SpaceResource> resultRegistration = RegisterReturnedResponse<SpaceResource>(HttpStatusCode.Created);
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the resource", true);

        private readonly IOctopusRelationalStore store;
        private readonly IEventStore eventStore;
        private readonly IAuthCache authCache;

        public ModifySpaceResponder(
            IOctopusRelationalStore store,
            IEventStore eventStore,
            IAuthCache authCache)
        {
            this.store = store;
            this.eventStore = eventStore;
            this.authCache = authCache;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var spaceRez = this.BindAndValidate<SpaceResource>();
            if (spaceRez.None())
                return badRequest.Response("No request body was supplied.");
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id))
                return badRequest.Response("No ID was provided.");

            var request = spaceRez.Value;

            // The space's own Space Managers team, whose ID is derived from the space id, must
            // stay in the list. Dropping it is rejected even before model validation runs.
            if (!request.SpaceManagersTeams.Contains(Team.SpaceManagersTeamIdFor(id)))
                return badRequest.Response("Space Managers team can't be removed from the list of space managers.");
            
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            if (!SpaceResourceValidator.HasValidIds(request, id, store, out var error))
                return badRequest.Response(error);

            Space space;

            using (var transaction = store.BeginTransaction())
            {
                space = transaction.LoadRequired<Space>(id);
                request.ApplyToExisting(space);
                // Role and team writes go through this view of the transaction, which has all
                // permissions and is scoped to the space. That way they don't depend on what the
                // caller may edit.
                var unrestrictedAccessToSpaceTransaction = transaction.AsUserWithAllPermissions().ForSpace(space);
                
                // The query result is keyed by space ID. ToArray fixes the current team list
                // before the role rows are changed below.
                var existingSpaceManagerTeamIds = SpaceManagersTeamsQuery.Execute(unrestrictedAccessToSpaceTransaction.ForSpace(space))[space.Id].ToArray();
                // Set differences decide the changes: for example, existing T1, T2 and requested
                // T2, T3 give T3 added and T1 removed. Teams that appear in both lists are left
                // alone.
                var addedTeams = request.SpaceManagersTeams.Except(existingSpaceManagerTeamIds);
                var removedTeams = existingSpaceManagerTeamIds.Except(request.SpaceManagersTeams);

                addedTeams.ForEach(teamId => GiveTeamSpaceManagersAccess(unrestrictedAccessToSpaceTransaction, space, teamId));
                removedTeams.ForEach(teamId => RevokeTeamSpaceManagersAccess(unrestrictedAccessToSpaceTransaction, space, teamId));
                
                var spaceManagersTeam = unrestrictedAccessToSpaceTransaction.LoadRequired<Team>(Team.SpaceManagersTeamIdFor(space.Id));
                // Members are replaced wholesale with the requested list, not merged into it.
                spaceManagersTeam.MemberUserIds.ReplaceAll(request.SpaceManagersTeamMembers);
                unrestrictedAccessToSpaceTransaction.Update(spaceManagersTeam);
                
                // The first custom audit rule that returns a builder supplies the event. If none
                // does, a default event names the space's type and name and says it was changed.
                eventStore.Store(
                    unrestrictedAccessToSpaceTransaction.AsSystemRunner(),
                    ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(space, EventCategory.General)) ??
                    Event.Build(EventCategory.General, space.Id)
                        .Append(space.GetType().DisplayName())
                        .Append(" ")
                        .AppendReference(space.Name, space.Id)
                        .Append(" was changed"), space);

                transaction.Update(space);

                transaction.Commit();
            }
            
            // This runs after the using block, so cached permissions are dropped only once the
            // role changes are committed.
            authCache.InvalidateAll();

            var result = space.ConvertTo<SpaceResource>();
            // The Location header carries the full path of the returned resource's Self link.
            return resultRegistration.ReturnOctopusJson(this, result)
                .WithHeader("Location", Context.ToFullPath(result.Links["Self"]));
        }

        private void RevokeTeamSpaceManagersAccess(IOctopusQueryExecutor queryExecutor, Space space, string teamId)
        {
            // Finds this team's space-manager role row. Single expects exactly one match and
            // throws if there are none or several.
            var scopedUserRole = queryExecutor.Query<ScopedUserRole>()
                .Where("TeamId", UnarySqlOperand.Like, teamId)
                .Where("UserRoleId", UnarySqlOperand.Like, "userroles-spacemanager")
                .Stream().Single();
            queryExecutor.Delete(scopedUserRole);
        }
        
        private void GiveTeamSpaceManagersAccess(IOctopusQueryExecutor queryExecutor, Space space, string teamId)
        {
            // Creates the role row that links the team to this space with the space-manager role.
            var scopedUserRole = new ScopedUserRole
            {
                TeamId = teamId,
                SpaceId = space.Id,
                UserRoleId = "userroles-spacemanager",
            };
            queryExecutor.Insert(scopedUserRole);
        }
    }
}
