/*
 * Resolves a typed id from a name, where TId must be a reference type.
 */
namespace Octopus.Core.Persistence
{
    public interface IDocumentIdProvider
    {
        TId GetId<TId>(string name) where TId : class;
    }
}
