/*
 * Leaves CertificateConfiguration system documents readable by anyone while requiring
 * AdministerSystem to edit, create or delete them.
 */
using Octopus.Core.Model.Configuration;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CertificateConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<CertificateConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CertificateConfiguration, string> restrictionBuilder)
        {
            // The system builder takes no scoping lambda, so AdministerSystem is checked as a
            // plain system permission.
            return restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions
                    .ViewIsUnrestricted()
                    .Edit(Permission.AdministerSystem)
                    .Create(Permission.AdministerSystem)
                    .Delete(Permission.AdministerSystem));
        }
    }
}
