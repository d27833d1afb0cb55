/*
 * Registers four links from a library variable set to its dependents: projects that include it,
 * its frozen variable set snapshots, its unfrozen current variable set, and tenant variables it
 * owns. The snapshot link projects each match into a VariableSetUsage instead of returning whole
 * variable sets. LibraryVariableSetUsage is a small result of id, name and variable set id, marked
 * not restrictable by its restriction definition.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Security.Restrictions;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class LibraryVariableSetRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The snapshot and current-set links query the same VariableSet records by OwnerId and
            // split them by IsFrozen, frozen rows going to snapshots and unfrozen rows to the
            // current set.
            relationships
                .AddRelationship<LibraryVariableSet, Project>(
                    RelationshipIdentifier.ProjectToLibraryVariableSet,
                    (lvs, query) => query.Where(p => p.LibraryVariableSets.Any(l => l.LibraryVariableSetId == lvs.Id)))
                .AddRelationshipWithProjection<LibraryVariableSet, VariableSet, VariableSetIdentifier, VariableSetUsage>(
                    RelationshipIdentifier.LibraryVariableSetToVariableSetSnaphots,
                    (libraryVariableSet, query) => query.Where(v => v.OwnerId == libraryVariableSet.Id && v.IsFrozen == true),
                    v => new VariableSetUsage(v.Id, v.OwnerId, v.IsFrozen, v.OwnerType))
                .AddRelationship<LibraryVariableSet, VariableSet, VariableSetIdentifier>(
                    RelationshipIdentifier.LibraryVariableSetToCurrentVariableSet,
                    (libraryVariableSet, query) => query.Where(v => v.OwnerId == libraryVariableSet.Id && v.IsFrozen == false))
                .AddRelationship<LibraryVariableSet, TenantVariable>(
                    RelationshipIdentifier.TenantVariableToLibraryVariableSet,
                    (libraryVariableSet, query) => query.Where(tv => tv.OwnerId == libraryVariableSet.Id));
        }
    }

    class LibraryVariableSetUsageRestrictionDefinition : IsNotARestrictableModel<LibraryVariableSetUsage>
    {
    }

    class LibraryVariableSetUsage : IUsageResult<LibraryVariableSetId>
    {
        public LibraryVariableSetUsage(string id, string name, string variableSetId)
        {
            // The raw id string is converted with ToLibraryVariableSetId; name and variable set id
            // are kept as given.
            Id = id.ToLibraryVariableSetId();
            Name = name;
            VariableSetId = variableSetId;
        }
        
        public LibraryVariableSetId Id { get; set; }
        public string Name { get; private set; }
        public string VariableSetId { get; private set; }

    }
}
