/*
 * Lists the spaces a user reaches through teams, for the user themselves or an administrator. In
 * one transaction it finds teams naming the user or sharing one of the user's security groups,
 * then those teams' scoped user roles, then the spaces those roles point to. It returns them as
 * full-depth SpaceResources. Every query spans all space partitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserGetSpacesAction : CustomActionWithIdResponder<UserGetSpacesAction>
    {
        static readonly ForbiddenRegistration forbiddenRegistration = RegisterForbidden("As a non-administrator, you can only request your own spaces.");
        readonly IOctopusRelationalStore relationalStore;

        public UserGetSpacesAction(IOctopusRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            if (!id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator())
                return forbiddenRegistration.Response();

            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "UserGetSpacesAction"))
            {
                var user = transaction.LoadRequired<User>(id);
                var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());

                // Despite its name, spaceIds holds team IDs. Teams are loaded, then filtered in
                // memory: a team counts if its member list has the user or any of its external
                // group IDs is among the user's groups.
                var spaceIds = transaction.AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .Query<Team>()
                    .ToList()
                    .Where(t => t.MemberUserIds.Contains(user.Id) || userExternalGroups.Overlaps(t.ExternalSecurityGroups.Select(z => z.Id)))
                    .Select(t => t.Id)
                    .ToArray();

                // Roles with a blank space ID are dropped and duplicates removed, so a space
                // reached by several teams appears once. Example: team A has roles in Spaces-1 and
                // with no space, team B in Spaces-1 and Spaces-2; the result is Spaces-1 and
                // Spaces-2.
                var spaces = transaction.AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .Query<ScopedUserRole>()
                    .Where("TeamId", ArraySqlOperand.In, spaceIds)
                    .ToList()
                    .Select(sur => sur.SpaceId)
                    .Distinct()
                    .Where(spaceId => !string.IsNullOrWhiteSpace(spaceId))
                    .ToArray();

                var result = transaction.AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .Query<Space>()
                    .Where("Id", ArraySqlOperand.In, spaces)
                    .ToList()
                    .Select(s => ResourceMapper.ConvertTo<SpaceResource>(s, ResourceMapperMode.FullDepth)).ToArray();

                return new ResponseProvider(Response.AsOctopusJson(result));
            }
        }

        /// <summary>
        /// Wraps an already built Response so the JSON array can be returned from
        /// ExecuteRegistered, which expects an IResponseProvider.
        /// </summary>
        class ResponseProvider : IResponseProvider
        {
            readonly Response response;

            public ResponseProvider(Response response)
            {
                this.response = response;
            }

            public Response Response => response;
        }
    }
}
