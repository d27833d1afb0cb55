/*
 * Stores a default SmtpConfiguration under its singleton id when none exists. It leaves any saved
 * SMTP settings untouched and relies on the constructor defaults for the new document.
 */
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Raven.Client;

namespace Octopus.Core.Defaults
{
    public class DefaultSmtpConfigurationInstaller : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var config = session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
                if (config != null)
                    return;

                config = new SmtpConfiguration();
                session.Store(config, SmtpConfiguration.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
