/*
 * Creates the singleton certificate document on first start and, only in that case, then runs
 * every registered first-run initializer. The certificate's absence serves as the first-run
 * signal. Once the certificate is stored, later calls return early and the first-run initializers
 * are skipped.
 */
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Security.MasterKey;
using Octopus.Shared.Security;
using Raven.Client;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class OctopusCertificateInitializer : IInitializeDocumentStore
    {
        private readonly ICertificateGenerator certificateGenerator;
        private readonly IMasterKeyEncryption encryption;
        private readonly IEnumerable<IFirstRunInitializer> firstRunInitializers;
        private readonly ILog log = Log.Octopus();

        public OctopusCertificateInitializer(ICertificateGenerator certificateGenerator, IMasterKeyEncryption encryption, IEnumerable<IFirstRunInitializer> firstRunInitializers)
        {
            this.certificateGenerator = certificateGenerator;
            this.encryption = encryption;
            this.firstRunInitializers = firstRunInitializers;
        }

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var cert = session.Load<Certificate>(Certificate.SingletonId);
                // This return leaves the whole method, not just the using block, which keeps the
                // first-run initializers below from running again.
                if (cert != null)
                    return;

                log.Info("Creating default CalvaDor certificate");

                var generatedCertificate = certificateGenerator.GenerateNew("cn=Octopus Portal");

                cert = new Certificate();
                // The certificate is set on the document together with the master-key encryption
                // instance.
                cert.SetX509Certificate(generatedCertificate, encryption);

                session.Store(cert, Certificate.SingletonId);
                session.SaveChanges();
            }

            // This is reached only after the certificate has been saved and the session disposed,
            // so each first-run initializer works against a store that already holds it.
            foreach (var firstRunInitializer in firstRunInitializers)
                firstRunInitializer.Initialize(store);
        }
    }
}
