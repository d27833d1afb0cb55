/*
 * Represents a worker: a machine flagged as dynamic or not, with an optional set of worker pool
 * ids. Equality requires a matching base Id (ignoring case), the same dynamic flag and equal pool
 * id sets. The hash mirrors that by folding the pool ids together with XOR, so set order does not
 * matter. DeepClone runs through the copy constructor, which copies the pool set into a new
 * HashSet.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Versioning.Semver;

namespace Octopus.Core.ExecutionsV2.Machines
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsWorker : ExecutionsMachine, IEquatable<ExecutionsWorker>, IDeepCloneable<ExecutionsWorker>
    {
        /// <summary>
        /// Get-only, so only the constructors set it.
        /// </summary>
        public bool IsDynamicWorker { get; }

        private ExecutionsWorker()
        {
        }

        public ExecutionsWorker(
            string id,
            string name,
            ExecutionsEndpoint endpoint,
            bool isInProcess,
            bool isDisabled,
            SemanticVersion version,
            ExecutionsMachineStatus? healthStatus,
            DateTimeOffset? healthLastChecked,
            ExecutionsMachinePolicyId machinePolicyId,
            bool isDynamicWorker,
            string? slug,
            bool? isRunningInContainer,
            string? operatingSystem,
            string? architecture,
            HashSet<ExecutionsWorkerPoolId>? executionsWorkerPoolIds,
            MachinePrecheck? precheck
        ) : base(
            id,
            name,
            endpoint,
            isInProcess,
            isDisabled,
            version,
            healthStatus,
            healthLastChecked,
            machinePolicyId,
            slug,
            isRunningInContainer,
            operatingSystem,
            architecture,
            precheck
        )
        {
            IsDynamicWorker = isDynamicWorker;
            ExecutionsWorkerPoolIds = executionsWorkerPoolIds;
        }

        /// <summary>
        /// Stored as the caller's instance, not a copy, so later changes to that set show here.
        /// </summary>
        public HashSet<ExecutionsWorkerPoolId>? ExecutionsWorkerPoolIds { get; }

        protected ExecutionsWorker(ExecutionsWorker source) : base(source)
        {
            IsDynamicWorker = source.IsDynamicWorker;
            // A new set keeps the clone's pool ids independent of the source's.
            ExecutionsWorkerPoolIds = source.ExecutionsWorkerPoolIds != null ? [.. source.ExecutionsWorkerPoolIds] : null;
        }

        public override ExecutionsWorker DeepClone()
        {
            return new ExecutionsWorker(this);
        }

        public virtual bool Equals(ExecutionsWorker? other)
        {
            // The base check handles null and the ignore-case Id comparison, so other is non-null
            // past this point.
            if (!base.Equals(other))
            {
                return false;
            }
            if (IsDynamicWorker != other.IsDynamicWorker)
            {
                return false;
            }
            if (!ExecutionsWorkerPoolIds.ReadOnlySetsEqual(other.ExecutionsWorkerPoolIds))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object? obj)
        {
            // Objects that are not workers become null and fail in the typed overload.
            return Equals(obj as ExecutionsWorker);
        }

        /// <summary>
        /// Pool id hashes are combined independently of set enumeration order, so equal sets hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(base.GetHashCode());
            hash.Add(IsDynamicWorker);
            if (ExecutionsWorkerPoolIds is not null)
            {
                // XOR is order-independent: pools {A, B} give h(A)^h(B) whichever comes first.
                // Null items are skipped.
                var setHash = 0;
                foreach (var item in ExecutionsWorkerPoolIds)
                {
                    if (item is not null)
                    {
                        setHash ^= item.GetHashCode();
                    }
                }
                hash.Add(setHash);
            }
            return hash.ToHashCode();
        }
    }
}
