/*
 * Guards CertificatePrivateKey space documents with only the custom
 * CertificatePrivateKeyViewRestriction, with no conventional per-action permissions.
 */
using Octopus.Core.Model.Certificates;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CertificatePrivateKeyRestrictionDefinition : SpaceDocumentRestrictionDefinition<CertificatePrivateKey, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<CertificatePrivateKey, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<CertificatePrivateKeyViewRestriction>();
        }
    }
}
