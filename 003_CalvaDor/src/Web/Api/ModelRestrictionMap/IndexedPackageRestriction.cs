/*
 * Builds the IndexedPackage restrictions in three steps. It adds the custom project scope, then a
 * scoped restriction with RunSystem only in the second position, then PackageRestriction's push
 * and delete checks.
 */
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class IndexedPackageRestriction : DocumentRestrictions<IndexedPackage>
    {
        public IndexedPackageRestriction()
        {
            AddCustomProjectScope();
            AddScopedRestriction(Permission.None,
                                 Permission.RunSystem,
                                 Permission.None,
                                 Permission.None);
            Add<PackageRestriction>();
        }
    }
}
