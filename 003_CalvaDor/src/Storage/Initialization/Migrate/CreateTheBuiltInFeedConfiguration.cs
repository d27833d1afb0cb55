using Octopus.Platform.Documents.Model.NuGet;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.Migrate
{
    /// <summary>
    /// Stores a default BuiltInRepositoryConfiguration under its singleton id, giving the built-in
    /// feed one settings document.
    /// </summary>
    public class CreateTheBuiltInFeedConfiguration : Migration
    {
        public override int Priority => 5;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                session.Store(new BuiltInRepositoryConfiguration(), BuiltInRepositoryConfiguration.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
