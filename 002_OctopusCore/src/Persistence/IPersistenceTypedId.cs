/*
 * A typed id that can turn itself back into the legacy string id.
 */
namespace Octopus.Core.Persistence
{
    public interface IPersistenceTypedId
    {
        string ToLegacyStringId();
    }
}
