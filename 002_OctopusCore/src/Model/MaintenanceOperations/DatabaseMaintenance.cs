/*
 * Aggregate that records one database maintenance run as a list of per-index rebuilds, all
 * persisted in a single JSON column. The overall state is never stored; it is derived from the
 * rebuild states each time it is read. Progress is reported per index through
 * StartingIndexRebuild, CompletedIndexRebuild and ErrorIndexRebuild. Each of these finds the
 * rebuild by IndexDefinition equality and delegates to it. Cancel cancels every unfinished rebuild
 * and raises a cancellation domain event, and IndexesToRebuild lists the indexes still needing
 * work.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using DatabaseMaintenanceState = Octopus.Core.Features.MaintenanceOperations.DatabaseMaintenanceState;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations.Cancellation;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.MaintenanceOperations
{
    [SkipAutomaticAuditing]
    public class DatabaseMaintenance : Aggregate, IId<DatabaseMaintenanceId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Used by JSON deserialization. It starts with an empty JsonColumn, so IndexRebuilds is an
        /// empty list until it is populated.
        /// </summary>
        [JsonConstructor]
        protected DatabaseMaintenance(DatabaseMaintenanceId id, Instant created)
        {
            Id = id;
            Created = created;
            Json = new JsonColumn();
        }

        public DatabaseMaintenance(DatabaseMaintenanceId id, Instant created, IEnumerable<IndexRebuild> indexRebuilds) : this(id, created)
        {
            // Copies the sequence into a new list that is held in the JSON column.
            IndexRebuilds = indexRebuilds.ToList();
        }

        public DatabaseMaintenanceId Id { get; private set; }
        public Instant Created { get; private set; }

        protected JsonColumn Json { get; set; }

        [NotMapped]
        public List<IndexRebuild> IndexRebuilds
        {
            get => Json.IndexRebuilds;
            // JsonColumn is a record, so 'with' replaces Json with a new instance instead of
            // mutating the existing one.
            private set => Json = Json with {IndexRebuilds = value};
        }

        public DatabaseMaintenanceState State
        {
            get
            {
                // Precedence is Running, then Failed, then Cancelled, then Succeeded. Any
                // NotStarted or InProgress rebuild means Running. For example, [Completed, Failed,
                // Cancelled] gives Failed, and an empty list gives Succeeded.
                var allIndexState = IndexRebuilds.Select(i => i.State).Distinct().ToList();
                if (allIndexState.Contains(IndexRebuildState.NotStarted) || allIndexState.Contains(IndexRebuildState.InProgress))
                {
                    return DatabaseMaintenanceState.Running;
                }

                if (allIndexState.Contains(IndexRebuildState.Failed))
                {
                    return DatabaseMaintenanceState.Failed;
                }

                if (allIndexState.Contains(IndexRebuildState.Cancelled))
                {
                    return DatabaseMaintenanceState.Cancelled;
                }

                return DatabaseMaintenanceState.Succeeded;
            }
            // The setter does nothing; the value is always computed from IndexRebuilds.
            private set { }
        }

        /// <summary>
        /// Unfinished means NotStarted or InProgress, so an index that is in progress is listed
        /// again.
        /// </summary>
        public List<IndexDefinition> IndexesToRebuild() => IndexRebuilds.Where(i => !i.HasFinished).Select(i => i.IndexDefinition).ToList();

        public void StartingIndexRebuild(IndexDefinition indexDefinition, Instant now)
        {
            GetIndexRebuild(indexDefinition).Starting(now);
        }

        public void CompletedIndexRebuild(IndexDefinition indexDefinition, Instant now, double fragmentationPercentageAfter)
        {
            GetIndexRebuild(indexDefinition).Completed(now, fragmentationPercentageAfter);
        }

        /// <summary>
        /// Unlike starting, completing and cancelling, this marks the rebuild Failed whatever its
        /// current state.
        /// </summary>
        public void ErrorIndexRebuild(IndexDefinition indexDefinition, Instant now)
        {
            GetIndexRebuild(indexDefinition).Error(now);
        }

        public void Cancel(Instant now)
        {
            // Only unfinished rebuilds are cancelled, because IndexRebuild.Cancel throws on a
            // finished one. The event is raised even when no rebuild was unfinished.
            foreach (var rebuild in IndexRebuilds.Where(x => !x.HasFinished))
            {
                rebuild.Cancel(now);
            }

            DomainEvents.Raise(new DatabaseMaintenanceCancelledDomainEvent(Id));
        }

        private IndexRebuild GetIndexRebuild(IndexDefinition indexDefinition)
        {
            // Matches on table and index name through IndexDefinition.Equals, and the first match
            // wins.
            var indexRebuild = IndexRebuilds.FirstOrDefault(i => i.IndexDefinition.Equals(indexDefinition));
            if (indexRebuild == null)
            {
                throw new EntityNotFoundException($"Cannot find index definition {indexDefinition} in Database Maintenance {Id}.");
            }

            return indexRebuild;
        }

        /// <summary>
        /// A record so that IndexRebuilds can be replaced with 'with'. DeepClone clones each
        /// rebuild, so the copy shares no rebuild objects with the original.
        /// </summary>
        public record JsonColumn : IDeepCloneable<JsonColumn>
        {
            public List<IndexRebuild> IndexRebuilds { get; set; } = new();

            public JsonColumn DeepClone() => new()
            {
                IndexRebuilds = IndexRebuilds.Select(x => x.DeepClone()).ToList()
            };
        }
    }
}
