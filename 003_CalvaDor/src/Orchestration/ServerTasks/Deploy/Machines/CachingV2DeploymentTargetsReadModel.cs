/*
 * Caching decorator over another deployment-targets read model, keeping each target it has fetched
 * in a dictionary keyed by target id for the lifetime of the instance. Every method reads from and
 * adds to this shared dictionary. GetAll loads the full set once and then sets a flag so later
 * calls are answered from memory. Entries are never evicted.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Machines
{
    public class CachingV2DeploymentTargetsReadModel : IDeploymentTargetsReadModel
    {
        private readonly IDeploymentTargetsReadModel uncachedDocumentStore;
        /// <summary>
        /// Set only by GetAll. Single and batch lookups add entries to the dictionary but never set
        /// this flag.
        /// </summary>
        private bool isAllPopulated;
        private Dictionary<string, ExecutionsDeploymentTarget> cachedTargets;

        public CachingV2DeploymentTargetsReadModel(IDeploymentTargetsReadModel uncachedDocumentStore)
        {
            this.uncachedDocumentStore = uncachedDocumentStore;
            cachedTargets = new Dictionary<string, ExecutionsDeploymentTarget>();
        }

        public async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetAll(CancellationToken cancellationToken)
        {
            if (isAllPopulated)
            {
                // This returns the dictionary's values, so targets cached afterwards by GetOrNull
                // or TryGetMany also appear in later GetAll results.
                return cachedTargets.Values;
            }

            var results = await uncachedDocumentStore.GetAll(cancellationToken);
            // This replaces the dictionary entirely, dropping entries cached by earlier lookups.
            // ToDictionary throws if two returned targets share an Id.
            cachedTargets = results.ToDictionary(a => a.Id);
            isAllPopulated = true;
            return results;
        }

        public async Task<ExecutionsDeploymentTarget?> GetOrNull(MachineId id, CancellationToken cancellationToken)
        {
            // A cache hit needs no store call. A null result is never cached, so an id that does
            // not exist goes to the store on every call.
            if (cachedTargets.TryGetValue(id.Value, out var target))
                return target;

            var result = await uncachedDocumentStore.GetOrNull(id, cancellationToken);
            if (result is not null)
            {
                cachedTargets[id.Value] = result;
            }

            return result;
        }

        public async Task<IReadOnlyList<ExecutionsDeploymentTarget>> TryGetMany(IEnumerable<MachineId> ids,
            CancellationToken cancellationToken)
        {
            // Result order is the cached hits in input order, followed by the fetched targets in
            // the order the store returns them. A cached id listed twice is added twice.
            List<ExecutionsDeploymentTarget> targets = [];
            List<MachineId> idsToFetch = [];

            foreach (var id in ids)
            {
                if (cachedTargets.TryGetValue(id.Value, out var target))
                {
                    targets.Add(target);
                }
                else
                {
                    idsToFetch.Add(id);
                }
            }

            if (idsToFetch.Any())
            {
                var fetched = await uncachedDocumentStore.TryGetMany(idsToFetch, cancellationToken);
                foreach (var target in fetched)
                {
                    targets.Add(target);
                    // Entries are keyed by the returned target's Id, not by the requested
                    // MachineId.
                    cachedTargets[target.Id] = target;
                }
            }

            return targets;
        }
    }
}
