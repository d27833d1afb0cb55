/*
 * Seeds the singleton certificate document, with subject "cn=Octopus Portal", the first time the
 * store is initialized. It follows the same load, generate, encode and save steps as the Azure
 * installer. It uses a different id, so the two certificates are separate documents.
 */
using Octopus.Core.Model.Security;
using Octopus.Core.Persistance;
using Octopus.Shared.Security;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultCertificateInstaller : IInitializeDocumentStore
    {
        readonly ICertificateGenerator certificateGenerator;

        public DefaultCertificateInstaller(ICertificateGenerator certificateGenerator)
        {
            this.certificateGenerator = certificateGenerator;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var certificate = session.Load<Model.Security.Certificate>(Model.Security.Certificate.SingletonId);
                // An existing certificate is kept as is, so clients relying on it are not broken
                // by a restart.
                if (certificate != null)
                    return;
                
                var x509Certificate2 = certificateGenerator.GenerateNew("cn=Octopus Portal");

                // The certificate is kept as a Base64 string so it can be serialized into the
                // document.
                certificate = new Model.Security.Certificate(CertificateEncoder.ToBase64String(x509Certificate2));
                session.Store(certificate, Model.Security.Certificate.SingletonId);
                session.SaveChanges(); 
            }
        }
    }
}
