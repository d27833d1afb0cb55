/*
 * An immutable lease of one worker, holding the lease id, the pool it was taken from and the
 * worker id. Cloning and equality come from the generator attributes.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsWorkerLease : IDeepCloneable<ExecutionsWorkerLease>, IEquatable<ExecutionsWorkerLease>
    {
        /// <summary>
        /// No argument is checked, so null values are stored as given.
        /// </summary>
        public ExecutionsWorkerLease(string id, WorkerPoolId poolId, string workerId)
        {
            Id = id;
            PoolId = poolId;
            WorkerId = workerId;
        }

        public string Id { get; }
        public WorkerPoolId PoolId { get; }
        public string WorkerId { get; }
    }
}
