/*
 * Holds a worker pool's Id and Name, with value equality over both and a matching combined hash.
 * DeepClone copies both strings into a new instance through the protected copy constructor.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.ExecutionsV2.Machines
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsWorkerPool: IDeepCloneable<ExecutionsWorkerPool>, IEquatable<ExecutionsWorkerPool>
    {
        /// <summary>
        /// Leaves Id and Name null.
        /// </summary>
        ExecutionsWorkerPool ()
        {
        }

        public ExecutionsWorkerPool(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        protected ExecutionsWorkerPool(ExecutionsWorkerPool source)
        {
            Id = source.Id;
            Name = source.Name;
        }

        public virtual ExecutionsWorkerPool DeepClone()
        {
            return new(this);
        }

        public virtual bool Equals(ExecutionsWorkerPool? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // String != is ordinal and case-sensitive, unlike the machine Id comparison, so
            // "Pool-1" and "pool-1" differ.
            if (Id != other.Id)
            {
                return false;
            }
            if (Name != other.Name)
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object? obj)
        {
            // Anything that is not a pool becomes null and compares unequal.
            return Equals(obj as ExecutionsWorkerPool);
        }
        public override int GetHashCode()
        {
            var hash = new HashCode();
            // Null fields are left out of the hash, matching Equals, where two nulls compare
            // equal.
            if (Id is not null)
            {
                hash.Add(Id);
            }
            if (Name is not null)
            {
                hash.Add(Name);
            }
            return hash.ToHashCode();
        }
    }
}
