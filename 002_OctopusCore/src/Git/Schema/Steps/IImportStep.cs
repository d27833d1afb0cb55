namespace Octopus.Core.Git.Schema.Steps
{
    /// <summary>
    /// A schema migration step that brings a kind of document into the repository when a project starts to be kept in Git. The migration manifest
    /// decides by this kind which steps to skip.
    /// </summary>
    public interface IImportStep : IMigrationStep
    {
    }
}
