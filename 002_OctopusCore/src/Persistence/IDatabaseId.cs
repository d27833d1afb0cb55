namespace Octopus.Core.Persistence;

/// <summary>
/// Database-stored document ID; the counterpart of the Git-stored IDs. Its string form is the
/// legacy string ID, which is how it goes into SQL parameters.
/// </summary>
public interface IDatabaseId : IPersistenceTypedId
{
}
