namespace Octopus.Core.Git.Schema.Steps
{
    /// <summary>
    /// A schema migration step that changes documents already in the repository. The migration manifest
    /// decides by this kind which steps to skip.
    /// </summary>
    public interface IModifyStep : IMigrationStep
    {
    }
}
