/*
 * Controls pushing and deleting built-in feed packages. Create needs BuiltInFeedPush overall and
 * in every project that uses the package. Delete needs BuiltInFeedAdminister for the document type
 * and in every such project. GetPermissions reports both permissions.
 */
using System;
using System.Linq;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class PackageRestriction : Restriction<IndexedPackage>, IDocumentPermissions
    {
        public override RestrictionResult CanCreate(IndexedPackage model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The project check is passed to Combine as a delegate. The package-usage lookup it
            // performs runs only when Combine invokes it.
            return principal.HasPermission(Permission.BuiltInFeedPush)
                            .Combine(() => CheckPermissionInProjects(model, principal, queryExecutor, Permission.BuiltInFeedPush));
        }

        public override RestrictionResult CanDeleteDocumentType(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.BuiltInFeedAdminister);
        }

        public override RestrictionResult CanDelete(IndexedPackage model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return CheckPermissionInProjects(model, principal, queryExecutor, Permission.BuiltInFeedAdminister);
        }

        /// <summary>
        /// Projects come from PackageUsages by PackageId. If no project uses the package, the Any
        /// call is false and the result is Allow. Example: usages in P1 and P2 with permission only
        /// in P1 gives a Veto naming the checked permission.
        /// </summary>
        static RestrictionResult CheckPermissionInProjects(IndexedPackage model, ISinglePartitionPrincipal principal,
                                               IOctopusQueryExecutor queryExecutor, Permission permissionToCheck)
        {
            var projectIds = PackageUsages.GetProjectIds(model.PackageId, queryExecutor);

            //ensure that permission is allowed in all projects that server as usages containers
            var anyNotAuthorizedProject = projectIds.Any(projectId => !principal.IsAuthorizedFor(permissionToCheck, projectId));
            if (!anyNotAuthorizedProject)
                return RestrictionResult.Allow();

            return RestrictionResult.Veto(permissionToCheck);
        }

        public Permission[] GetPermissions()
        {
            return new[] {Permission.BuiltInFeedAdminister, Permission.BuiltInFeedPush};
        }

        public Type Type => typeof(IndexedPackage);
    }
}
