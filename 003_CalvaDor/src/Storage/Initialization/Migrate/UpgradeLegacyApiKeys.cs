/*
 * Moves each user's legacy inline API key into its own imported ApiKey document and clears the
 * field on the user.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.Migrate
{
    public class UpgradeLegacyApiKeys : Migration
    {
        public override int Priority => 2;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var users = session.Query<User, UsersByLoginIndex>().WaitForAges().FetchAllUnsynchronized();
                // Users whose field is already null are skipped, so running this again creates no
                // new keys. All changes are saved together below.
                foreach (var user in users.Where(u => u.ApiKey != null))
                {
                    var apiKey = ApiKey.Import(user.Id, "Automatically-upgraded key", user.ApiKey);
                    session.Store(apiKey);
                    user.ApiKey = null;
                }
                session.SaveChanges();
            }
        }
    }
}
