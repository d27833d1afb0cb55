/*
 * Controls who may see raw package files in the built-in feed, using the projects that consume
 * each package. CanViewDocumentType needs BuiltInFeedDownload at all. The nested filter then
 * decides per file: unused packages need the permission for any project, and used ones need it for
 * at least one consuming project.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.BuiltInFeedDownload, PermissionScoping.Projects)]
    public class RawPackageCustomRestriction : SpaceDocumentRestriction<RawPackageFile>
    {
        public override IRestrictionFilter<RawPackageFile, ISpacePartitionPrincipal> CanViewFilters
        {
            get { return new RawPackageFileFilter(); }
        }

        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.BuiltInFeedDownload);
        }

        class RawPackageFileFilter : ISpacePartitionRestrictionFilter<RawPackageFile>
        {
            public Expression<Func<RawPackageFile, bool>> CreateExpressionFilterConditionFor(ISpacePartitionPrincipal principal, IQueryFactory queryFactory)
            {
                throw new NotImplementedException();
            }

            public RestrictionResult ShouldInclude(RawPackageFile model,
                ISpacePartitionPrincipal principal,
                IOctopusQueryExecutor queryExecutor)
            {
                // ToArray runs the usage lookup once, so the two Any calls below work on the same
                // materialised result.
                var projectIds = PackageUsages.GetProjectIds(model.PackageId, queryExecutor).ToArray();
                if (!projectIds.Any())
                {
                    // an empty set of retricted project ids indicates that the package is not consumed by any projects
                    // in this case we should only apply the standard BuiltInFeedDownload restriction
                    if (!principal.When.Using(Permission.BuiltInFeedDownload).ForAnyProject().CheckIfIsAuthorized())
                        return RestrictionResult.Veto(Permission.BuiltInFeedDownload);

                    return RestrictionResult.Allow();
                }

                // The check passes if any single consuming project grants download. For example, a
                // package used by P1 and P2, with the user scoped only to P2, is allowed.
                var authorized = projectIds.Any(projectId =>
                    principal.When.Using(Permission.BuiltInFeedDownload).ForProject(projectId).CheckIfIsAuthorized());

                if (!authorized)
                    return RestrictionResult.Veto(Permission.BuiltInFeedDownload);

                return RestrictionResult.Allow();
            }
        }
    }
}
