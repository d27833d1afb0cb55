/*
 * Registers raw package files, keyed by string, as space documents whose access is decided
 * entirely by RawPackageCustomRestriction. This includes its per-project BuiltInFeedDownload
 * filtering, so changes to the rules belong in that class.
 */
using System.Linq.Expressions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RawPackageRestrictionDefinition : SpaceDocumentRestrictionDefinition<RawPackageFile, string>
    {
        public RawPackageRestrictionDefinition()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RawPackageFile, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<RawPackageCustomRestriction>();
        }
    }
}
