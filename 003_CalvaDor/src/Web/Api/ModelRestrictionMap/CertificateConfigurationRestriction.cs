/*
 * Requires ServerConfigurationEdit in the three slots where CertificateRestriction puts its edit,
 * create and delete permissions. It passes None in the first slot for CertificateConfiguration
 * documents.
 */
using Octopus.Core.Model.Configuration;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CertificateConfigurationRestriction : DocumentRestrictions<CertificateConfiguration>
    {
        public CertificateConfigurationRestriction()
        {
            AddScopedRestriction(None,
                Permission.ServerConfigurationEdit,
                Permission.ServerConfigurationEdit,
                Permission.ServerConfigurationEdit);
        }
    }
}
