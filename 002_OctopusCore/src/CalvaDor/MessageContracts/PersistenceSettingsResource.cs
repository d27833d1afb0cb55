namespace CalvaDor.MessageContracts;

/// <summary>
/// Where a project keeps its configuration: in the database or in a Git repository.
/// </summary>
public abstract class PersistenceSettingsResource
{
}
