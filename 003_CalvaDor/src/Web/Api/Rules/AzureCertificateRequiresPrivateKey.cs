/*
 * Rejects an Azure subscription account whose newly supplied certificate lacks a private key.
 * After mapping, it decodes the base64 certificate and sets a bad-request veto on the rule
 * context.
 */
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources.Accounts;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Security.Certificates;

namespace CalvaDor.Web.Api.Rules
{
    public class AzureCertificateRequiresPrivateKey : PersistenceRule<AzureAccount, AzureSubscriptionAccountResource>
    {
        private const string ErrorMessage = "The X509 Certificate file lacks the private key. Please provide a file that includes the private key.";

        public override string Description => "Validates that a provided certificate file contains the private key needed for Azure communications.";

        protected override void AfterMapBeforeStore(AzureAccount model, AzureSubscriptionAccountResource resource, ISpecialRuleContext context)
        {
            // A blank NewValue means no new certificate was sent, so the stored certificate is not
            // rechecked.
            if (string.IsNullOrWhiteSpace(resource.CertificateBytes.NewValue))
                return;

            // CertificateEncoder decodes the base64 text, and only the resulting HasPrivateKey
            // flag decides the outcome.
            var x509 = CertificateEncoder.FromBase64String(resource.CertificateBytes.NewValue);
            if (!x509.HasPrivateKey)
            {
                context.VetoResponse = ErrorResponse.BadRequest(ErrorMessage);
            }
        }
    }
}
