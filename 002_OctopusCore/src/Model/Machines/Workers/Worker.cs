/*
 * A worker machine, mapped to the Worker table with a name and slug unique per space, and
 * belonging to one or more worker pools. It supplies its own WorkerJsonColumn instance as the Json
 * column the Machine base works with. Pool membership changes only through the ChangeWorkerPoolIds
 * methods, which refuse an empty selection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.WorkerPools;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Workers
{
    [Table("Worker")]
    [UniqueConstraint("WorkerNameUniquePerSpace", "A worker machine with this name already exists. Please choose a different name. To add the same machine to multiple pools, edit the machine details and select additional pools.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("WorkerSlugUnique", "A worker with this slug already exists. Please choose a different slug.", nameof(Slug), nameof(SpaceId))]
    public class Worker : Machine, ICanBeFullTableCached
    {
        /// <summary>
        /// Entity Framework Core binds the Json column to this field by its name "workerJson", so
        /// renaming it breaks the mapping.
        /// </summary>
        readonly WorkerJsonColumn workerJson = new WorkerJsonColumn();

        /// <summary>
        /// Changes to pool membership are audited as a related collection.
        /// </summary>
        [AuditRelatedCollection]
        public ReferenceCollection<WorkerPoolId> WorkerPoolIds { get; } = new();

        [JsonConstructor]
        protected Worker(SpaceId spaceId,
            string id,
            string name,
            string slug) : base(spaceId, id, name, slug)
        {
        }

        public Worker(SpaceId spaceId,
            WorkerId id,
            string name,
            string slug,
            Endpoint endpoint,
            bool isDisabled = false,
            bool skipInitialHealthCheck = false) : base(spaceId,
            id.Value,
            name,
            slug,
            endpoint,
            isDisabled,
            skipInitialHealthCheck)
        {
        }

        /// <summary>
        /// Exposes the field above as the base Json column, so base class reads and writes go to
        /// the same object that gets stored.
        /// </summary>
        protected override WorkerJsonColumn Json => workerJson;

        public override string? MachinePolicyId { get => base.MachinePolicyId; protected set => base.MachinePolicyId = value; }

        public void ChangeWorkerPoolIds(IReadOnlyList<WorkerPool> workerPools)
        {
            if (workerPools.IsNullOrEmpty())
            {
                throw new DomainException("Please select at least one worker pool for this worker.");
            }

            // Replaces the whole membership with the given pools' ids, so any pool not in the list
            // is removed.
            WorkerPoolIds.ReplaceAll(workerPools.Select(p => p.Id.ToWorkerPoolId()).ToReferenceCollection());
        }

        public void ChangeWorkerPoolIds(IReadOnlyCollection<WorkerPoolId> workerPools)
        {
            if (workerPools.IsNullOrEmpty())
            {
                // The id overload enforces the same rule as the WorkerPool overload: null or empty
                // input throws and leaves the current pools unchanged.
                throw new DomainException("Please select at least one worker pool for this worker.");
            }

            WorkerPoolIds.ReplaceAll(workerPools);
        }
    }
}
