/*
 * Registers the documents tied to a LibraryVariableSet: projects that include it, plus the
 * variable sets it owns. The owned variable sets are split into frozen snapshots and current
 * unfrozen sets.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class LibraryVariableSetRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The LIKE on IncludedLibraryVariableSetIds only narrows the candidates. The second
            // delegate keeps only projects whose IncludedLibraryVariableSetIds collection contains
            // lvs.Id.
            relationships.AddRelationship<LibraryVariableSet, Project>(
                RelationshipIdentifier.ProjectToLibraryVariableSet,
                (lvs, query) => query.Where("[IncludedLibraryVariableSetIds] LIKE @lvsId").LikeParameter("lvsId", lvs.Id),
                (lvs, projects) => projects.Where(project => project.IncludedLibraryVariableSetIds.Contains(lvs.Id)));

            // This and the next registration both filter on OwnerId and differ only in IsFrozen (1
            // here, 0 below). Together they cover every variable set the library variable set
            // owns.
            relationships.AddRelationship<LibraryVariableSet, VariableSet>(
                RelationshipIdentifier.LibraryVariableSetToVariableSetSnaphots,
                (libraryVariableSet, query) => query
                    .Where("[OwnerId] = @docId AND IsFrozen = 1")
                    .Parameter("docId", libraryVariableSet.Id));

            relationships.AddRelationship<LibraryVariableSet, VariableSet>(
                RelationshipIdentifier.LibraryVariableSetToCurrentVariableSet,
                (libraryVariableSet, query) => query
                    .Where("[OwnerId] = @docId AND IsFrozen = 0")
                    .Parameter("docId", libraryVariableSet.Id));
        }
    }
}
