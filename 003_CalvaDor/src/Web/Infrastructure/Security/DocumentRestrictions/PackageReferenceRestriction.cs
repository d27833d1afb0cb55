/*
 * Registers SystemAdministratorsOnlyRestriction as the only restriction for PackageReference
 * documents, with no property scopes.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class PackageReferenceRestriction : DocumentRestrictions<PackageReference>
    {
        public PackageReferenceRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<PackageReference>>();
        }
    }
}
