/*
 * Limits raw package files to holders of BuiltInFeedDownload, narrowed per package by the projects
 * whose deployment processes use it. RawPackageRestriction registers a custom project scope and
 * RawPackageCustomRestriction. The custom restriction gates the document type on that permission.
 * It also supplies a filter that looks up each file's projects through PackageUsages.
 */
using System.Linq;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using static Octopus.Core.Security.Permissions.RestrictionResult;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class RawPackageRestriction : DocumentRestrictions<RawPackageFile>
    {
        public RawPackageRestriction()
        {
            AddCustomProjectScope();
            Add<RawPackageCustomRestriction>();
        }
    }

    public class RawPackageCustomRestriction : Restriction<RawPackageFile>, IDocumentPermissions
    {
        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.BuiltInFeedDownload);
        }

        /// <summary>
        /// Returns a new filter instance on each read. The filter has no SQL form, since
        /// CreateSqlFilterConditionFor throws, so each file is decided in ShouldInclude.
        /// </summary>
        public override Maybe<IRestrictionFilter<RawPackageFile>> CanViewFilters => new RawPackageFileFilter().AsSome<IRestrictionFilter<RawPackageFile>>();

        public Permission[] GetPermissions()
        {
            return new [] { Permission.BuiltInFeedDownload };
        }

        public System.Type Type => typeof(RawPackageFile);

        class RawPackageFileFilter : IRestrictionFilter<RawPackageFile>
        {
            public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
            {
                throw new System.NotSupportedException();
            }

            public RestrictionResult ShouldInclude(RawPackageFile model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            {
                // Runs the deployment-process query once for every package file checked.
                var projectIds = PackageUsages.GetProjectIds(model.PackageId, queryExecutor).ToArray();

                // A package that no project uses requires the permission at the "projects-*"
                // scope.
                if (!projectIds.Any())
                {
                    if (!principal.IsAuthorizedFor(Permission.BuiltInFeedDownload, "projects-*"))
                    {
                        return Veto(Permission.BuiltInFeedDownload);
                    }

                    return Allow();
                }
                
                // One matching project is enough. If projects A and B use the package and the
                // download permission covers only B, the file is allowed.
                if (!projectIds.Any(projectId => principal.IsAuthorizedFor(Permission.BuiltInFeedDownload, projectId)))                
                {
                    return Veto(Permission.BuiltInFeedDownload);
                }
            
                return Allow();
            }
        }
    }
}
