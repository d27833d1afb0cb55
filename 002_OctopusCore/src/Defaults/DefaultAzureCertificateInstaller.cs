/*
 * On first start, seeds the store with a certificate document under the Azure id. One session
 * loads that id and returns early if a document already exists. Otherwise it generates a new
 * certificate with subject "cn=Octopus Deploy", stores it Base64-encoded and saves.
 */
using Octopus.Core.Model.Security;
using Octopus.Core.Persistance;
using Octopus.Shared.Security;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultAzureCertificateInstaller : IInitializeDocumentStore
    {
        readonly ICertificateGenerator certificateGenerator;

        public DefaultAzureCertificateInstaller(ICertificateGenerator certificateGenerator)
        {
            this.certificateGenerator = certificateGenerator;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var certificate = session.Load<Model.Security.Certificate>(Model.Security.Certificate.AzureId);
                // Because of this early return, repeated runs keep the existing certificate
                // instead of replacing it with a new one.
                if (certificate != null)
                    return;
                
                var x509Certificate2 = certificateGenerator.GenerateNew("cn=Octopus Deploy");

                certificate = new Model.Security.Certificate(CertificateEncoder.ToBase64String(x509Certificate2));
                // The fixed AzureId is what lets the Load above find this document on the next
                // run.
                session.Store(certificate, Model.Security.Certificate.AzureId);
                session.SaveChanges(); 
            }
        }
    }
}
