/*
 * A migration that runs the first-run initializers only when the singleton certificate document is
 * still missing. It uses the same first-run test as the certificate initializer.
 */
using System.Collections.Generic;
using Octopus.Platform.Documents.Model.Certificates;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.Migrate
{
    public class ExecuteFirstRunInitializers : Migration
    {
        private readonly IEnumerable<IFirstRunInitializer> firstRunInitializers;

        public ExecuteFirstRunInitializers(IEnumerable<IFirstRunInitializer> firstRunInitializers)
        {
            this.firstRunInitializers = firstRunInitializers;
        }

        public override int Priority => 1;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var cert = session.Load<Certificate>(Certificate.SingletonId);
                if (cert != null)
                    return;
            }

            // The session is disposed before the initializers run, so none of them share it. Each
            // one receives only the store.
            foreach (var firstRunInitializer in firstRunInitializers)
                firstRunInitializer.Initialize(store);
        }
    }
}
