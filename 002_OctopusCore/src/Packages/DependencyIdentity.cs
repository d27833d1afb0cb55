/*
 * Base record for dependency identities. It orders them by id, then by version, gives them a
 * display string, and requires each subtype to implement deep cloning.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public abstract record DependencyIdentity(string Id, IVersion Version) : IComparable<DependencyIdentity>, IDeepCloneable<DependencyIdentity>
    {
        public virtual int CompareTo(DependencyIdentity other)
        {
            if (other==null)
                return 1;
            if (ReferenceEquals(this, other))
                return 0;
            // Ids compare ordinally, so case counts: "B" sorts before "a". Versions decide the
            // order only when the ids are equal.
            if (Id != other.Id)
                return string.CompareOrdinal(Id, other.Id);
            return Version.CompareTo(other.Version);
        }

        public override string ToString()
        {
            return $"{Id} v{Version}";
        }
        public abstract DependencyIdentity DeepClone();
    }
}
