/*
 * Pairs an action name with a package reference name. Two pairs are equal when both names match
 * ignoring case, so the type can serve as a key in hash-based sets and dictionaries.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Packages
{
    public class ActionPackageReference : IEquatable<ActionPackageReference>
    {
        public ActionPackageReference(string actionName, string packageReferenceName)
        {
            ActionName = actionName;
            PackageReferenceName = packageReferenceName;
        }

        public string ActionName { get; init; }
        public string PackageReferenceName { get; init; }

        public virtual bool Equals(ActionPackageReference? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // A null package reference name is treated as an empty string, so null and "" count as
            // the same reference.
            return ActionName.EqualsIgnoreCase(other.ActionName) && (PackageReferenceName ?? string.Empty).EqualsIgnoreCase(other.PackageReferenceName ?? string.Empty);
        }

        /// <summary>
        /// Mirrors Equals by hashing both names case-insensitively and mapping a null reference
        /// name to empty. Two pairs that compare equal therefore land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(ActionName),
                StringComparer.OrdinalIgnoreCase.GetHashCode(PackageReferenceName ?? string.Empty));
        }
    }
}
