/*
 * Stores a default SMTP configuration under its singleton id if none exists yet. Any existing
 * configuration is left untouched.
 */
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Smtp;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class SmtpConfigurationInitializer : IInitializeDocumentStore
    {
        private readonly ILog log = Log.Octopus();

        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // Loading by the fixed singleton id, rather than querying, keeps this to one
                // document, and the same id is reused for the store below.
                var smtpConfiguration = session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
                if (smtpConfiguration != null)
                    return;

                log.Info("Creating default SMTP configuration");
                smtpConfiguration = new SmtpConfiguration();
                session.Store(smtpConfiguration, SmtpConfiguration.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
