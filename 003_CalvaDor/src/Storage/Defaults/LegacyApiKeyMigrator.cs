/*
 * Moves API keys held directly on user documents into separate ApiKey documents when the store
 * initializes, clearing the old field, with every change saved in one session.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;

namespace CalvaDor.Storage.Defaults
{
    public class LegacyApiKeyMigrator : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var users = session.Query<User, UsersByLoginIndex>().WaitForAges().FetchAll();
                foreach (var user in users.Where(u => u.ApiKey != null))
                {
                    // Each new key is tied to its owner's id and carries a fixed description.
                    var apiKey = ApiKey.Import(user.Id, "Automatically-upgraded key", user.ApiKey);
                    session.Store(apiKey);
                    user.ApiKey = null; // Write legacy keys to nowhere because we don't want to break ourselves in the future :)
                }
                // One SaveChanges call sends the new keys and the cleared user fields together.
                session.SaveChanges();
            }
        }
    }
}
