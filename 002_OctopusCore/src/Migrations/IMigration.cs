/*
 * A migration step run against a RavenDB document store, identified by Version.
 */
using Raven.Client;

namespace Octopus.Core.Migrations
{
    public interface IMigration
    {
        int Version { get; }

        void Execute(IDocumentStore store);
    }
}
