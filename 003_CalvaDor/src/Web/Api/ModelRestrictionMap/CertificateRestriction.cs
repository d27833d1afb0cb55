/*
 * Scopes certificates by their environment and tenant id lists and places CertificateView,
 * CertificateEdit, CertificateCreate and CertificateDelete in the four scoped-restriction slots,
 * one permission per slot.
 */
using Octopus.Core.Model;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CertificateRestriction : DocumentRestrictions<Certificate>
    {
        public CertificateRestriction()
        {
            AddEnvironmentsScopeProperty(m => m.EnvironmentIds);
            AddTenantsScopeProperty(m => m.TenantIds);
            AddScopedRestriction(Permission.CertificateView,
                Permission.CertificateEdit,
                Permission.CertificateCreate,
                Permission.CertificateDelete);
        }
    }
}
