/*
 * Link row joining one project to one library variable set by their ids; both ids are fixed at
 * construction, and together they form the row's key.
 */
namespace Octopus.Core.Model.Projects
{
    [System.ComponentModel.DataAnnotations.Schema.Table("ProjectLibraryVariableSet")]
    public class ProjectLibraryVariableSet : IAmExcludedFromAuditFilterDocumentTypes
    {
        public ProjectLibraryVariableSet(string projectId, string libraryVariableSetId)
        {
            ProjectId = projectId;
            LibraryVariableSetId = libraryVariableSetId;
        }

        public string ProjectId { get; }
        public string LibraryVariableSetId { get; }
    }
}
