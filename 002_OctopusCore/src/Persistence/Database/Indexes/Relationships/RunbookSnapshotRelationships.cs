/*
 * Registers four lookups that turn a runbook snapshot into a filter over another record type. Runs
 * and runbooks match by their own columns that hold the snapshot's Id, while the variable set and
 * runbook process are the frozen records the snapshot itself points at. Each lambda only narrows
 * the query it is given.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class RunbookSnapshotRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationship<RunbookSnapshot, RunbookRun>(RelationshipIdentifier.RunbookRunToRunbookSnapshot,
                (runbookSnapshot, query) => query.Where(r => r.RunbookSnapshotId == runbookSnapshot.Id));

            relationships.AddRelationship<RunbookSnapshot, Runbook, RunbookIdentifier>(RelationshipIdentifier.RunbookToPublishedRunbookSnapshot,
                (runbookSnapshot, query) => query.Where(r => r.PublishedRunbookSnapshotId == runbookSnapshot.Id));
            
            // FrozenProjectVariableSetId is wrapped in a VariableSetDatabaseId so it compares
            // against the set's Id type.
            relationships.AddRelationship<RunbookSnapshot, Model.Variables.VariableSet, Model.Variables.VariableSetIdentifier>(
                RelationshipIdentifier.FrozenProjectVariablesToRunbookSnapshot,
                (runbookSnapshot, query) => query.Where(v => v.Id == new Model.Variables.VariableSetDatabaseId(runbookSnapshot.FrozenProjectVariableSetId)));
           
            relationships.AddRelationship<RunbookSnapshot, RunbookProcess, RunbookProcessIdentifier>(RelationshipIdentifier.FrozenRunbookProcessToRunbookSnapshot,
                (runbookSnapshot, query) => query.Where(r => r.Id == runbookSnapshot.FrozenRunbookProcessId));
        }
    }
}
