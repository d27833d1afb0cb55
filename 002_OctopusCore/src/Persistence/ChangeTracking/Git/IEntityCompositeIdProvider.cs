/*
 * Builds a composite string id for a document type from its key.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.ChangeTracking.Git;

public interface IEntityCompositeIdProvider
{
    string Get<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey>;
}
