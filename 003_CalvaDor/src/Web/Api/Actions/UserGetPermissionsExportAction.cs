/*
 * Exports, as a downloadable CSV, the permissions a given user holds, with each restriction shown
 * as names rather than ids. A caller may ask for their own id, and an administrator may ask for
 * any id. The action loads the user, builds that user's principal, and loads id-to-name maps for
 * environments, projects, tenants and project groups in the same transaction. It then tests each
 * non-default Permission value against the principal. Each granted permission yields one row per
 * distinct restriction set, or a single unrestricted row, and the rows are sorted and returned as
 * a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api.Actions
{
    public class UserGetPermissionsExportAction : FileResponder<UserGetPermissionsExportAction>
    {
        readonly IOctopusPrincipalLoader principalLoader;
        readonly IRelationalStore relationalStore;


        public UserGetPermissionsExportAction(IOctopusPrincipalLoader principalLoader, IRelationalStore relationalStore)
        {
            this.principalLoader = principalLoader;
            this.relationalStore = relationalStore;
        }

        protected override Response Execute()
        {
            // The id comes from the route parameters and is cast to string before it is validated.
            var id = (string)Parameters.id;

            if (string.IsNullOrWhiteSpace(id))
            {
                return ErrorResponse.BadRequest("No ID was provided.");
            }
            // The id is compared case-insensitively with the caller's own principal id, so only
            // administrators get past this check for another user's id.
            if (!id.Equals(((IOctopusPrincipal)OctopusPrincipal).Id, System.StringComparison.OrdinalIgnoreCase) && !((IOctopusPrincipal)OctopusPrincipal).IsOctopusAdministrator())
            {
                return ErrorResponse.Forbidden("As a non-administrator, you can only request your own permissions");
            }
            using (var transaction = this.relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, nameof(UserGetPermissionsExportAction)))
            {
                var user = transaction.LoadRequired<User>(id);
                // Permissions are evaluated on a principal built for the requested user, not for
                // the caller, so an administrator's export reflects the target user's access.
                var principal = principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None(nameof(UserGetPermissionsExportAction)));

                // Each lookup is streamed once into a dictionary keyed by id, so ToNames can
                // resolve every restricted id without running further queries.
                var environments = transaction.Query<DeploymentEnvironment>().Stream().ToDictionary(de => de.Id, de => de.Name);
                var projects = transaction.Query<Project>().Stream().ToDictionary(p => p.Id, p => p.Name);
                var tenants = transaction.Query<Tenant>().Stream().ToDictionary(p => p.Id, p => p.Name);
                var projectGroups= transaction.Query<ProjectGroup>().Stream().ToDictionary(p => p.Id, p => p.Name);

                // default(Permission) is excluded, and every other enum value is kept only if
                // IsAuthorizedFor succeeds with the "-*" patterns given for all four scope kinds.
                var permissionsToReport = from p in Enum.GetValues(typeof(Permission)).Cast<Permission>().Except(new [] { default(Permission) })
                    where principal.IsAuthorizedFor(p,
                        "environments-*",
                        "projects-*",
                        "tenants-*",
                        "projectgroups-*")
                    select p;

                var permissions = new List<PermissionExport>();
                foreach (var permission in permissionsToReport)
                {
                    var restrictions = principal.GetRestrictions(permission);
                    // A permission whose restriction entries are all empty falls to the else
                    // branch and is reported once with no scopes.
                    if (restrictions.Any(r => r.Restrictions.Any()))
                    {
                        var userPermissionsRestrictions = restrictions.Select(restriction => new UserPermissionRestriction
                        {
                            RestrictedToEnvironmentIds = restriction.For("environments"),
                            RestrictedToProjectIds = restriction.For("projects"),
                            RestrictedToTenantIds = restriction.For("tenants"),
                            RestrictedToProjectGroupIds = restriction.For("projectgroups")

                        });

                        // Restriction entries that the comparer treats as equal collapse into one,
                        // so repeated grants of the same scope produce a single row. Each id list
                        // is then turned into sorted names.
                        permissions.AddRange(
                            userPermissionsRestrictions
                                .Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer)
                                .Select(userPermissionsRestriction => new PermissionExport
                                                                      (
                                                                          permission,
                                                                          ToNames(userPermissionsRestriction.RestrictedToEnvironmentIds, environments),
                                                                          ToNames(userPermissionsRestriction.RestrictedToProjectIds, projects),
                                                                          ToNames(userPermissionsRestriction.RestrictedToTenantIds, tenants),
                                                                          ToNames(userPermissionsRestriction.RestrictedToProjectGroupIds, projectGroups)
                                                                      ))
                                .ToList());
                    }
                    else
                    {
                        // Empty sequences join to empty strings, so this row has blank restriction
                        // columns.
                        permissions.Add(new PermissionExport(permission, Enumerable.Empty<string>(), Enumerable.Empty<string>(),Enumerable.Empty<string>(),Enumerable.Empty<string>()));
                    }
                }

                // The timestamp uses UTC to second precision, with underscores in place of
                // separators, so repeated exports get distinct, file-safe names.
                var fileName = $"Permissions_export_{System.DateTime.UtcNow.ToString("yyyy_MM_dd__HH_mm_ss_UTC")}.csv";

                return Response
                    .AsCsv(permissions.OrderBy(r => r.Permission))
                    .RequestFileToBeSavedAs(fileName);
            }
        }

        /// <summary>
        /// Each id is looked up in the supplied map and the resulting names are sorted. The
        /// sequence is lazy and is enumerated when string.Join runs in the PermissionExport
        /// constructor.
        /// </summary>
        IEnumerable<string> ToNames(ReferenceCollection ids, Dictionary<string, string> idToNameMap)
        {
            return ids.Select(id => idToNameMap[id]).OrderBy(x => x);
        }

        /// <summary>
        /// A flat row for the CSV writer in which each name collection is joined with "|". For
        /// example, names "Dev" and "Test" become "Dev|Test", and an empty collection becomes "".
        /// </summary>
        public class PermissionExport
        {
            public string Permission { get; }
            public string RestrictedToEnvironmentNames { get; }
            public string RestrictedToProjectNames { get; }
            public string RestrictedToTenantNames { get; }
            public string RestrictedToProjectGroupNames { get; }

            public PermissionExport(Permission permission, IEnumerable<string> restrictedToEnvironmentNames, IEnumerable<string> restrictedToProjectNames, IEnumerable<string> restrictedToTenantNames, IEnumerable<string> restrictedToProjectGroupNames)
            {
                Permission = permission.ToString();
                RestrictedToEnvironmentNames = string.Join("|", restrictedToEnvironmentNames);
                RestrictedToProjectNames = string.Join("|", restrictedToProjectNames);
                RestrictedToTenantNames = string.Join("|", restrictedToTenantNames);
                RestrictedToProjectGroupNames = string.Join("|", restrictedToProjectGroupNames);
            }
        }

    }
}
