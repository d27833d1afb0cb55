/*
 * An immutable pair of an environment id and a machine id, compared by value. Two references with
 * the same ids are equal and hash alike, so they can serve as dictionary or set keys.
 */
namespace Octopus.Core.Model
{
    public class MachineReference
    {
        readonly string environmentId;
        readonly string machineId;

        public MachineReference(string environmentId, string machineId)
        {
            // Both guards run before any field is set, so no instance can exist with a missing id.
            Guard.ArgumentNotNullOrEmpty(environmentId, "environmentId");
            Guard.ArgumentNotNullOrEmpty(machineId, "machineId");

            this.environmentId = environmentId;
            this.machineId = machineId;
        }

        public string EnvironmentId
        {
            get { return environmentId; }
        }

        public string MachineId
        {
            get { return machineId; }
        }

        public bool Equals(MachineReference other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The ids are compared as strings, which is ordinal and case-sensitive.
            return Equals(other.environmentId, environmentId) && Equals(other.machineId, machineId);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a base instance, which
            // keeps equality symmetric.
            if (obj.GetType() != typeof(MachineReference)) return false;
            return Equals((MachineReference)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 before the XOR stops ("a", "b") and ("b", "a") always colliding,
            // as a plain XOR would.
            return ((environmentId != null ? environmentId.GetHashCode() : 0) * 397) ^ (machineId != null ? machineId.GetHashCode() : 0);
        }
    }
}
