/*
 * Holds a semantic version, parsed with VersionFactory, and a release date, parsed with
 * FromShortFormat. Two releases are equal only when both values match and both objects have the
 * same runtime type.
 */
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing
{
    public class OctopusRelease
    {
        public OctopusRelease(string version, string released)
        {
            Version = VersionFactory.CreateSemanticVersion(version);
            Released = released.FromShortFormat();
        }

        public IVersion Version { get; }
        public LocalDate Released { get; }

        public override string ToString()
        {
            return $"{Version}: {Released:dddd, dd MMMM yyyy}";
        }

        protected bool Equals(OctopusRelease other)
        {
            return Equals(Version, other.Version) && Released.Equals(other.Released);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type comparison, so an instance of a subclass never equals an instance of this
            // class.
            return obj.GetType() == GetType() && Equals((OctopusRelease)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines both hashes with the multiplier 397 inside unchecked, so overflow wraps
                // instead of throwing. A null Version adds 0.
                return ((Version != null ? Version.GetHashCode() : 0) * 397) ^ Released.GetHashCode();
            }
        }
    }
}
