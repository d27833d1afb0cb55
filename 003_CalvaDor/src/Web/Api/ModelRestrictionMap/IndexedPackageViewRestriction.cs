/*
 * Scopes IndexedPackage documents with FeedView in the first position only. The other three
 * positions are set to Permission.None.
 */
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class IndexedPackageViewRestriction : DocumentRestrictions<IndexedPackage>
    {
        public IndexedPackageViewRestriction()
        {
            AddScopedRestriction(Permission.FeedView,
                                 Permission.None,
                                 Permission.None,
                                 Permission.None);
        }
    }
}
