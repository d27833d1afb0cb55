namespace CalvaDor.MessageContracts;

/// <summary>
/// A project whose configuration is kept in the database.
/// </summary>
public class DatabasePersistenceSettingsResource : PersistenceSettingsResource
{
}
