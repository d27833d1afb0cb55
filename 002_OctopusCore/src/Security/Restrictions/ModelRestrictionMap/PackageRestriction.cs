/*
 * Controls access to packages in the built-in feed. Viewing needs FeedView. Pushing and deleting
 * need BuiltInFeedPush or BuiltInFeedAdminister for every project that uses the package. That is
 * met either by holding the permission for all projects or by checking each project that
 * PackageUsages finds.
 */
using System.Linq;
using Octopus.Core.Features.Nuget;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.BuiltInFeedAdminister, Permission.BuiltInFeedPush, PermissionScoping.Projects)]
    public class PackageRestriction : SpaceDocumentRestriction<IndexedPackage>
    {
        public override RestrictionResult CanCreate(IndexedPackage model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // HasPermission is checked first. The project check is passed as a lambda rather than
            // a computed result, so And need not run the package usage query when push is already
            // refused.
            return principal
                .HasPermission(Permission.BuiltInFeedPush)
                .And(() => CheckPermissionInProjects(model, principal, queryExecutor, Permission.BuiltInFeedPush));
        }

        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.FeedView);
        }

        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.BuiltInFeedAdminister);
        }

        public override RestrictionResult CanView(IndexedPackage model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return principal.HasPermission(Permission.FeedView);
        }

        public override RestrictionResult CanDelete(IndexedPackage model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Unlike CanCreate, deletion has no up-front HasPermission check and relies solely on
            // the per-project test with BuiltInFeedAdminister.
            return CheckPermissionInProjects(model, principal, queryExecutor, Permission.BuiltInFeedAdminister);
        }

        static RestrictionResult CheckPermissionInProjects(IndexedPackage model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, Permission permissionToCheck)
        {
            // Allows when the permission covers all projects; the per-project lookup is passed as
            // the Or fallback for when it does not.
            return UserHasAllProjectsPermission(principal, permissionToCheck)
                .Or(() => UserHasPermissionForAllProjectsUsingPackage(model.PackageId, principal, queryExecutor, permissionToCheck));
        }

        static RestrictionResult UserHasAllProjectsPermission(ISpacePartitionPrincipal principal, Permission permissionToCheck)
        {
            return principal.When.Using(permissionToCheck).ForAllProjects().GetAuthorizationResult().ToRestrictionResult(permissionToCheck);
        }

        static RestrictionResult UserHasPermissionForAllProjectsUsingPackage(string packageId, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor, Permission permissionToCheck)
        {
            var projectIds = PackageUsages.GetProjectIds(packageId, queryExecutor);
            // Vetoes if any project using the package lacks the permission, and allows a package
            // used by no project. For example, if projects A and B use the package and push is
            // granted only for A, B fails and the result is Veto(BuiltInFeedPush).
            return projectIds.Any(projectId => !principal.When.Using(permissionToCheck).ForProject(projectId).CheckIfIsAuthorized()) 
                ? RestrictionResult.Veto(permissionToCheck) 
                : RestrictionResult.Allow();
        }
    }
}
