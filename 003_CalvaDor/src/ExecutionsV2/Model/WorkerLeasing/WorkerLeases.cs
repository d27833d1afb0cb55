/*
 * Keeps track of package workers leased during an execution in two structures. The first is a list
 * of lease-key entries with their lease details, used to find a worker that can be reused under a
 * lease cap. The second is a nested map from action id to target id to worker, used to look up the
 * worker already chosen for an action and target. Almost every member takes the one shared lock.
 * ActionToPackageWorkers is the exception: it returns the live map without locking.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIEquatable, GenerateIDeepCloneable]
    public partial class WorkerLeases : IWorkerLeases
    {
        /// <summary>
        /// The lock is kept out of JSON serialization so that only the lease data is persisted.
        /// </summary>
        [JsonIgnore]
        readonly object concurrencyLock = new();

        /// <summary>
        /// Each entry pairs a lease key with the details appended through Update.
        /// </summary>
        public List<LeasedPackageWorker> LeasedPackageWorkers { get; private set; } = [];

        /// <remarks>
        /// Nested fact collections need explicit custom cloning and equality logic.
        /// </remarks>
        [DeepCloner<NestedDictionaryStringValueCloner<ExecutionsWorker>,
            Dictionary<string, Dictionary<string, ExecutionsWorker>>>]
        [EqualityComparer<NestedStringKeyDictionaryEqualityComparer<ExecutionsWorker>,
            Dictionary<string, Dictionary<string, ExecutionsWorker>>>]
        public Dictionary<string, Dictionary<string, ExecutionsWorker>> ActionToPackageWorkersValue { get; private set; } = [];

        public bool HasPackageWorkers()
        {
            lock (concurrencyLock)
            {
                return LeasedPackageWorkers.Any();
            }
        }

        public ExecutionsWorkerLease[] GetAllPackageWorkerLeases()
        {
            lock (concurrencyLock)
            {
                // The same lease can appear under several lease keys, so DistinctBy keeps only the
                // first occurrence of each lease Id.
                return LeasedPackageWorkers
                    .SelectMany(x => x.LeasedPackageWorkerDetails)
                    .Select(x => x.ExecutionsWorkerLease)
                    .DistinctBy(x => x.Id)
                    .ToArray();
            }
        }

        public ExecutionsWorker[] GetAllLeasedPackageWorkers()
        {
            lock (concurrencyLock)
            {
                // Deduplicated by worker Id, for the same reason as the leases above.
                return LeasedPackageWorkers
                    .SelectMany(x => x.LeasedPackageWorkerDetails)
                    .Select(v => v.ExecutionsWorker)
                    .DistinctBy(t => t.Id)
                    .ToArray();
            }
        }

        public (
            LeasedPackageWorkerDetails? leasedPackageWorkerDetail,
            ExecutionsWorker[] workerLeasesUnderLeaseCap) GetReusablePackageWorkerUnderLeaseCap(
                LeaseKey leaseKey,
                int leaseCap)
        {
            lock (concurrencyLock)
            {
                // A lease key value is a comma-separated list of package ids.
                var leaseKeyPackageIds = leaseKey.Value.Split(",");

                var workerDetails = new List<LeasedPackageWorkerDetails[]>();
                foreach (var exactLease in LeasedPackageWorkers)
                {
                    var packageIds = exactLease.LeaseKey.Value.Split(",");
                    // An entry matches when either package-id set contains the other. For example,
                    // a request for "a,b" matches a stored "a" or "a,b,c" but not "a,c".
                    if (leaseKeyPackageIds.All(item => packageIds.Contains(item)) ||
                        packageIds.All(item => leaseKeyPackageIds.Contains(item)))
                    {
                        workerDetails.Add(exactLease.LeasedPackageWorkerDetails.ToArray());
                    }
                }
                // If no entry matches, the result is no reusable detail and an empty worker array.
                if (workerDetails.IsNullOrEmpty())
                    return (null, []);

                // Details from all matching entries are grouped by worker, so each group's size
                // counts how many of those leases that worker holds.
                var groups = workerDetails
                    .SelectMany(r => r)
                    .GroupBy(v => v.ExecutionsWorker)
                    .ToArray();

                // Holds the workers whose count has reached or passed the cap. When the cap is
                // zero or negative this array is empty. With cap 2, a worker holding two details
                // lands here.
                var workersUnderLeaseCap = groups
                    .Where(group => leaseCap > 0 && !(group.Count() < leaseCap))
                    .Select(group => group.Key)
                    .ToArray();
                // Takes the first detail of the first group below the cap, or of the first group
                // at all when the cap is zero or negative. With cap 2, a worker holding one detail
                // is returned. The result is null if every group is at the cap.
                var leasedPackageWorkerDetail = groups
                    .Where(group => leaseCap <= 0 || group.Count() < leaseCap)
                    .Select(group => group.FirstOrDefault())
                    .FirstOrDefault();

                return (leasedPackageWorkerDetail, workersUnderLeaseCap);
            }
        }

        /// <summary>
        /// Appends the detail to the entry with an equal lease key, or creates a new entry if there
        /// is none. Duplicate details are not checked for.
        /// </summary>
        public void Update(LeaseKey leaseKey, LeasedPackageWorkerDetails leaseWorkerDetails)
        {
            lock (concurrencyLock)
            {
                var leasedPackageWorker =
                    LeasedPackageWorkers.FirstOrDefault(x => x.LeaseKey.Equals(leaseKey));
                if (leasedPackageWorker == null)
                {
                    LeasedPackageWorkers.Add(new LeasedPackageWorker(leaseKey, [leaseWorkerDetails]));
                    return;
                }

                leasedPackageWorker.LeasedPackageWorkerDetails.Add(leaseWorkerDetails);
            }
        }

        public void Clear()
        {
            lock (concurrencyLock)
            {
                LeasedPackageWorkers.Clear();
                // Both structures are emptied under a single lock hold, so no caller sees one
                // cleared without the other.
                ActionToPackageWorkersValue.Clear();
            }
        }

        public void TrackPackageWorkerForActionAndTarget(
            ExecutionsWorker worker,
            string actionId,
            ExecutionsDeploymentTarget target)
        {
            // A missing target or target Id becomes a null MachineId, which is stored under the
            // empty-string key.
            var targetId = target?.Id?.ToMachineId();
            TrackWorkerForActionAndTarget(worker, actionId, targetId);
        }

        protected void TrackWorkerForActionAndTarget(
            ExecutionsWorker worker,
            string actionId,
            MachineId? idFromType)
        {
            lock (concurrencyLock)
            {
                // Gets the inner map for the action, creating and registering it on first use.
                var dictionaryValue = ActionToPackageWorkersValue.ContainsKey(actionId)
                    ? ActionToPackageWorkersValue[actionId]
                    : null;

                if (dictionaryValue == null)
                {
                    dictionaryValue = new Dictionary<string, ExecutionsWorker>();
                    ActionToPackageWorkersValue[actionId] = dictionaryValue;
                }

                // A later call for the same action and target replaces the earlier worker.
                dictionaryValue[idFromType?.Value ?? ""] = worker;
            }
        }

        /// <summary>
        /// Returns the live map without taking the lock, so callers see later changes and are not
        /// protected by it.
        /// </summary>
        public IReadOnlyDictionary<string, Dictionary<string, ExecutionsWorker>> ActionToPackageWorkers()
        {
            return ActionToPackageWorkersValue;
        }

        public Dictionary<string, ExecutionsWorker>? GetPackageWorkerForActionId(string actionId)
        {
            lock (concurrencyLock)
            {
                // Returns null for an unknown action. Otherwise it returns the live inner map, not
                // a copy.
                if (!ActionToPackageWorkersValue.ContainsKey(actionId))
                    return null;
                return ActionToPackageWorkersValue[actionId];
            }
        }

        public bool HasPackageWorkerForActionId(string actionId)
        {
            lock (concurrencyLock)
            {
                return ActionToPackageWorkersValue.ContainsKey(actionId);
            }
        }

        public bool HasPackageWorkerForActionIdAndTarget(string actionId, ExecutionsDeploymentTarget? target)
        {
            var targetId = target?.Id?.ToMachineId();
            return HasPackageWorkerForActionIdAndTarget(actionId, targetId);
        }

        protected bool HasPackageWorkerForActionIdAndTarget(string actionId, MachineId? idFromType)
        {
            lock (concurrencyLock)
            {
                // The empty-string key lets a null target match workers that were tracked without
                // a target.
                return ActionToPackageWorkersValue.TryGetValue(actionId, out var target) && target.ContainsKey(idFromType?.Value ?? "");
            }
        }

        public ExecutionsWorker? GetPackageWorkerForActionAndTarget(
            string actionId,
            ExecutionsDeploymentTarget? target)
        {
            var targetId = target?.Id?.ToMachineId();
            return GetPackageWorkerForActionAndTarget(actionId, targetId);
        }

        protected ExecutionsWorker? GetPackageWorkerForActionAndTarget(string actionId, MachineId? targetId)
        {
            lock (concurrencyLock)
            {
                // Returns null when either the action or the target key is absent.
                return ActionToPackageWorkersValue.TryGetValue(actionId, out var target) && target.TryGetValue(targetId?.Value ?? "", out var containerId) ? containerId : null;
            }
        }

        /// <summary>
        /// The public members below forward to the protected overloads, so callers that already
        /// hold a MachineId can skip the target conversion.
        /// </summary>
        public void TrackWorkerForActionAndTargetOnlyAvailableInExecutionsV2Only(
            ExecutionsWorker worker,
            string actionId,
            MachineId? idFromType)
        {
            TrackWorkerForActionAndTarget(worker, actionId, idFromType);
        }

        public bool HasPackageWorkerForActionIdAndTargetAvailableInExecutionsV2Only(string actionId, MachineId? idFromType)
        {
            return HasPackageWorkerForActionIdAndTarget(actionId, idFromType);
        }

        public ExecutionsWorker? GetPackageWorkerForActionAndTargetAvailableInExecutionsV2Only(string actionId, MachineId? targetId)
        {
            return GetPackageWorkerForActionAndTarget(actionId, targetId);
        }
    }
}
