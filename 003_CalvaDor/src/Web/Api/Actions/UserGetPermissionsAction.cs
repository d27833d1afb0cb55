/*
 * Reports the effective permissions of a user given by the route id. A non-administrator may ask
 * only for their own id. The user is loaded, and a principal is built for it so that the result
 * shows that user's permissions and not the caller's. The result then lists the user's teams and,
 * for each permission the principal holds, the environment, project, tenant and project group
 * restrictions. All of this is done within one transaction that is disposed when the method
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api.Actions
{
    public class UserGetPermissionsAction : CustomActionResponder<UserGetPermissionsAction>
    {
        private readonly IOctopusPrincipalLoader principalLoader;
        private readonly IRelationalStore relationalStore;

        public UserGetPermissionsAction(
            IOctopusPrincipalLoader principalLoader,
            IRelationalStore relationalStore)
        {
            this.principalLoader = principalLoader;
            this.relationalStore = relationalStore;
        }

        protected override Response Execute()
        {
            string id = Parameters.id;
            if (string.IsNullOrWhiteSpace(id))
            {
                return ErrorResponse.BadRequest("No ID was provided.");
            }

            // Ids are compared ignoring case, so a user may ask for their own permissions with the
            // id in different casing.
            if (!id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator())
            {
                return ErrorResponse.Forbidden("As a non-administrator, you can only request your own permissions");
            }

            using (var trx = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "UserGetPermissionsAction"))
            {
                var user = trx.LoadRequired<User>(id);
                // The principal is built from the stored user, so the teams and grants come from
                // that user.
                var principal = principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None("UserGetPermissionsAction"));
                var result = new UserPermissionSetResource
                {
                    Id = "userpermissionsets-" + user.Id,
                    Permissions = new Dictionary<Permission, List<UserPermissionRestriction>>()
                };
                // The Self, Export and User links all use the id as given in the route.
                result.Links = LinkCollection.Self((Href)UrlTemplate.Resolve(WebRoutes.Api.Users.Permissions, new { id }))
                    .Add("Export", (Href)UrlTemplate.Resolve(WebRoutes.Api.Users.ExportPermissions, new { id }))
                    .Add("User", (Href)UrlTemplate.Resolve(WebRoutes.Api.Users.Get, new { id }));

                // All teams are loaded, and only those the principal belongs to are kept as id and
                // name pairs.
                var teams = trx.Query<Team>().ToList();

                result.Teams = teams.Where(t => principal.IsInTeam(t.Id))
                    .Select(t => new ReferenceDataItem(t.Id, t.Name)).ToList();

                // Permission.None is skipped. A permission is listed only when the principal is
                // authorized for it against the wildcard ids of all four scopes.
                foreach (var permission in Enum.GetValues(typeof(Permission)).Cast<Permission>().Except(new[]{Permission.None}).Where(p => principal.IsAuthorizedFor(p, new []{"environments-*", "projects-*", "tenants-*", "projectgroups-*"})))
                {
                    var grants = principal.GetRestrictions(permission);
                    // When at least one grant carries restrictions, each grant becomes one
                    // restriction entry, and the comparer drops duplicates. When no grant has any
                    // restrictions, one entry with four empty collections stands for the
                    // unrestricted permission.
                    if (grants.Any(g => g.Restrictions.Any()))
                    {
                        var userPermissions = grants.Select(r => new UserPermissionRestriction()
                        {
                            RestrictedToEnvironmentIds = r.For("environments"),
                            RestrictedToProjectIds = r.For("projects"),
                            RestrictedToTenantIds = r.For("tenants"),
                            RestrictedToProjectGroupIds = r.For("projectgroups")
                        }).Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer).ToList();
                        result.Permissions.Add(permission, userPermissions);
                    }
                    else
                    {
                        result.Permissions.Add(permission, new List<UserPermissionRestriction>
                        {
                            new UserPermissionRestriction()
                            {
                                RestrictedToEnvironmentIds = new ReferenceCollection(),
                                RestrictedToProjectIds = new ReferenceCollection(),
                                RestrictedToTenantIds = new ReferenceCollection(),
                                RestrictedToProjectGroupIds = new ReferenceCollection()
                            }
                        });
                    }
                }

                return Response.AsOctopusJson(result);
            }
        }
    }
}
