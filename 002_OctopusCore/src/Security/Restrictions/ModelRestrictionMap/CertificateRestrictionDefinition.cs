/*
 * Guards certificates in a space with separate view, edit, create and delete permissions, each
 * checked against the certificate's environment and tenant ID lists.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model;
        using Octopus.Core.Resources;

    public class CertificateRestrictionDefinition : SpaceDocumentRestrictionDefinition<Certificate, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Certificate, string> restrictionBuilder)
        {
            // Scoping is by lists, so one certificate may belong to several environments and
            // tenants.
            return restrictionBuilder.AddConventionalRestriction(
                conventions => conventions.View(Permission.CertificateView).Edit(Permission.CertificateEdit).Create(Permission.CertificateCreate).Delete(Permission.CertificateDelete),
                scoping => scoping.Environments(m => m.EnvironmentIds).Tenants(m => m.TenantIds));
        }
    }
}
