/*
 * After mapping, copies the thumbprint of a newly supplied base64 certificate onto the Azure
 * account model, so the stored thumbprint always matches the certificate being saved.
 */
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources.Accounts;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Security.Certificates;

namespace CalvaDor.Web.Api.Rules
{
    public class AzureCertificateThumbprintWillBeSet : PersistenceRule<AzureAccount, AzureSubscriptionAccountResource>
    {
        public override string Description => "";

        protected override void AfterMapBeforeStore(AzureAccount model, AzureSubscriptionAccountResource resource, ISpecialRuleContext context)
        {
            // When no new certificate is sent, the existing thumbprint is left untouched.
            if (string.IsNullOrWhiteSpace(resource.CertificateBytes.NewValue))
                return;

            var x509 = CertificateEncoder.FromBase64String(resource.CertificateBytes.NewValue);
            model.CertificateThumbprint = x509.Thumbprint;
        }
    }
}
