/*
 * On store initialization, creates the Azure certificate document if none exists at
 * Certificate.AzureId. It generates a new X509 certificate and saves it through SetX509Certificate
 * with the master-key encryption. Because the method returns when the document is present, running
 * it repeatedly keeps the existing certificate.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Security.MasterKey;
using Octopus.Shared.Security;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class AzureCertificateInitializer : IInitializeDocumentStore
    {
        readonly ICertificateGenerator certificateGenerator;
        readonly IMasterKeyEncryption encryption;
        readonly ILog log = Log.Octopus();

        public AzureCertificateInitializer(ICertificateGenerator certificateGenerator, IMasterKeyEncryption encryption)
        {
            this.certificateGenerator = certificateGenerator;
            this.encryption = encryption;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var certificate = session.Load<Certificate>(Certificate.AzureId);
                // An existing certificate is never replaced, so regenerating one requires removing
                // the document first.
                if (certificate != null)
                    return;
                log.Info("Creating default Windows Azure certificate");
                var x509Certificate2 = certificateGenerator.GenerateNew("cn=Octopus Deploy");
                certificate = new Certificate();
                certificate.SetX509Certificate(x509Certificate2, encryption);
                // The certificate is stored under the fixed id, so the lookup above finds it on
                // the next start.
                session.Store(certificate, Certificate.AzureId);
                session.SaveChanges();
            }
        }
    }
}
