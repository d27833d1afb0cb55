/*
 * Controls indexed package documents in a space with two restrictions joined by And(). The first
 * is the custom PackageRestriction. The second is a conventional rule that needs FeedView to view,
 * reserves editing to the system, sets no permission on create or delete, and has no scoping.
 */
using Octopus.Core.Model.NuGet;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class IndexedPackageRestrictionDefinition: SpaceDocumentRestrictionDefinition<IndexedPackage, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<IndexedPackage, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<PackageRestriction>()
                .And()
                .AddConventionalRestriction(convention => convention
                        .View(Permission.FeedView)
                        .OnlySystemCanEdit()
                        .CreateIsUnrestricted()
                        .DeleteIsUnrestricted(),
                    scoping => scoping.NotScoped());
        }
    }
}
