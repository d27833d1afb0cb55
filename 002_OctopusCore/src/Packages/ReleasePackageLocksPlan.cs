/*
 * Pairs a newly created plan ID with a destination machine. Instances compare and hash by value on
 * both members, and DeepClone goes through a protected copy constructor that keeps the ID and
 * deep-clones the machine.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.Packages
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ReleasePackageLocksPlan : IDeepCloneable<ReleasePackageLocksPlan>, IEquatable<ReleasePackageLocksPlan>
    {
        public ReleasePackageLocksPlan(ExecutionsMachine destinationMachine)
        {
            // The ID is created here rather than passed in; only the copy constructor carries an
            // existing ID over.
            ReleasePackageLocksPlanId = new ReleasePackageLocksPlanId();
            DestinationMachine = destinationMachine;
        }

        public ReleasePackageLocksPlanId ReleasePackageLocksPlanId { get; }
        public ExecutionsMachine DestinationMachine { get; }

        protected ReleasePackageLocksPlan(ReleasePackageLocksPlan source)
        {
            // The ID is carried over, not recreated, so the clone keeps the source's identity.
            ReleasePackageLocksPlanId = source.ReleasePackageLocksPlanId;
            // A null machine stays null in the clone.
            DestinationMachine = source.DestinationMachine?.DeepClone();
        }

        public virtual ReleasePackageLocksPlan DeepClone()
        {
            return new ReleasePackageLocksPlan(this);
        }

        public virtual bool Equals(ReleasePackageLocksPlan other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Relies on the ID type's own != operator.
            if (ReleasePackageLocksPlanId != other.ReleasePackageLocksPlanId) return false;
            if (!Equals(DestinationMachine, other.DestinationMachine)) return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ReleasePackageLocksPlan);
        }

        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            var releasePackageLocksPlanId = ReleasePackageLocksPlanId;
            // Null members are left out of the hash rather than added, matching Equals, which
            // treats two nulls as equal.
            if (releasePackageLocksPlanId != null)
                hashCode.Add(releasePackageLocksPlanId);
            var destinationMachine = DestinationMachine;
            if (destinationMachine != null) hashCode.Add(destinationMachine);
            return hashCode.ToHashCode();
        }
    }
}
