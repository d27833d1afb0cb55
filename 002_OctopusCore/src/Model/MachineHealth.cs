/*
 * Immutable record of one health check result (status, reported version and check time), compared
 * by value, so two results with the same three fields are equal.
 */
using System;

namespace Octopus.Core.Model
{
    public class MachineHealth
    {
        readonly MachineStatus status;
        readonly Version version;
        readonly DateTimeOffset lastChecked;

        public MachineHealth(MachineStatus status, Version version, DateTimeOffset lastChecked)
        {
            this.status = status;
            this.version = version;
            this.lastChecked = lastChecked;
        }

        public MachineStatus Status
        {
            get { return status; }
        }

        public Version Version
        {
            get { return version; }
        }

        public DateTimeOffset LastChecked
        {
            get { return lastChecked; }
        }

        public bool Equals(MachineHealth other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The static Equals lets a null version equal only another null version.
            return Equals(other.status, status) && Equals(other.version, version) && other.lastChecked.Equals(lastChecked);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so an instance of a derived type never equals a
            // MachineHealth.
            if (obj.GetType() != typeof (MachineHealth)) return false;
            return Equals((MachineHealth) obj);
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares, multiplying by 397 between each
            // step, so equal instances hash alike.
            int result = status.GetHashCode();
            result = (result*397) ^ (version != null ? version.GetHashCode() : 0);
            result = (result*397) ^ lastChecked.GetHashCode();
            return result;
        }
    }
}
