/*
 * Restricts PackageReference documents, which are system-level and keyed by string, through the
 * builder's SystemAdministratorsOnly setting.
 */
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Security.Restrictions;

public class PackageReferenceRestrictionDefinition : SystemDocumentRestrictionDefinition<PackageReference, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<PackageReference, string> restrictionBuilder)
    {
        return restrictionBuilder
            .SystemAdministratorsOnly();
    }
}
