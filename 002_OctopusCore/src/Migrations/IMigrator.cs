/*
 * Applies migrations to a given RavenDB document store in one call.
 */
using Raven.Client;

namespace Octopus.Core.Migrations
{
    public interface IMigrator
    {
        void Migrate(IDocumentStore store);
    }
}
