/*
 * Declares the system-level certificate usage read model as unrestricted, with no permission or
 * scope checks configured for it.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model.Certificates;
        using Octopus.Core.Resources;

    public class CertificateUsageReadModelRestrictionDefinition : SystemDocumentRestrictionDefinition<CertificateUsagesReadModel, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CertificateUsagesReadModel, string> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
