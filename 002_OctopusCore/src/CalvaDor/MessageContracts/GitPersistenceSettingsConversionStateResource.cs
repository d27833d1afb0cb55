namespace CalvaDor.MessageContracts;

/// <summary>
/// How far a version-controlled project has been converted: whether its variables and its
/// runbooks are kept in Git too.
/// </summary>
public class GitPersistenceSettingsConversionStateResource
{
    public bool VariablesAreInGit { get; set; }

    public bool RunbooksAreInGit { get; set; }
}
