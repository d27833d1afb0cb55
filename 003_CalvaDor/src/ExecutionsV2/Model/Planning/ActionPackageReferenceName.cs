/*
 * Holds the identity of a package reference inside an action: the action id, an optional reference
 * name and an optional reference id, with null name and id stored as empty strings. Provides value
 * equality and hashing over all three, a deep clone and a colon-joined string form.
 */
using System;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ActionPackageReferenceName : IDeepCloneable<ActionPackageReferenceName>, IEquatable<ActionPackageReferenceName>
    {
        /// <summary>
        /// Separator used only by ToPackageReferenceNameString.
        /// </summary>
        const char Delimiter = ':';

        /// <summary>
        /// Null name or id becomes "", so later checks can test for empty strings without null
        /// checks.
        /// </summary>
        [JsonConstructor]
        public ActionPackageReferenceName(string actionId, string? packageReferenceName, string? packageReferenceReferenceId)
        {
            ActionId = actionId;
            PackageReferenceName = packageReferenceName ?? "";
            PackageReferenceReferenceId = packageReferenceReferenceId ?? "";
        }

        public ActionPackageReferenceName(string actionId, string? packageReferenceName) : this(actionId, packageReferenceName, null)
        {
        }

        public ActionPackageReferenceName(string actionId) : this(actionId, null, null)
        {
        }

        public string ActionId { get; }
        public string PackageReferenceName { get; }
        public string PackageReferenceReferenceId { get; }

        /// <summary>
        /// Whitespace-only ids count as absent.
        /// </summary>
        public bool HasReferenceId => !string.IsNullOrWhiteSpace(PackageReferenceReferenceId);

        /// <summary>
        /// E.g. ("A1", "web", "r7") gives "A1:web:r7", ("A1", "", "r7") gives "A1:r7" and ("A1")
        /// gives "A1".
        /// </summary>
        public string ToPackageReferenceNameString() =>
            ActionId
            + (string.IsNullOrEmpty(PackageReferenceName) ? "" : Delimiter + PackageReferenceName)
            + (string.IsNullOrEmpty(PackageReferenceReferenceId) ? "" : Delimiter + PackageReferenceReferenceId);

        public virtual bool Equals(ActionPackageReferenceName? other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // String equality here is ordinal and case-sensitive.
            if (ActionId != other.ActionId)
            {
                return false;
            }

            if (PackageReferenceName != other.PackageReferenceName)
            {
                return false;
            }

            if (PackageReferenceReferenceId != other.PackageReferenceReferenceId)
            {
                return false;
            }

            return true;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ActionPackageReferenceName);
        }

        /// <summary>
        /// Hashes the same three values Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();

            // class fields
            if (ActionId != null)
            {
                hashCode.Add(ActionId);
            }

            if (PackageReferenceName != null)
            {
                hashCode.Add(PackageReferenceName);
            }

            if (PackageReferenceReferenceId != null)
            {
                hashCode.Add(PackageReferenceReferenceId);
            }

            return hashCode.ToHashCode();
        }

        /// <summary>
        /// The members are strings, so copying the references is enough for the clone.
        /// </summary>
        protected ActionPackageReferenceName(ActionPackageReferenceName source)
        {
            ActionId = source.ActionId;
            PackageReferenceName = source.PackageReferenceName;
            PackageReferenceReferenceId = source.PackageReferenceReferenceId;
        }

        public virtual ActionPackageReferenceName DeepClone()
        {
            return new(this);
        }
    }
}
