using System.Linq;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public static class PackageReferenceCollectionExtensionMethods
    {
        /// <summary>
        /// A helper method to get a package reference by its ID or Name.
        /// </summary>
        public static PackageReference GetByIdOrName(this PackageReferenceCollection packageReferences, PackageReferenceIdOrName idOrName)
        {
            var flattenedRow = packageReferences.GetByIdOrNameOrNull(idOrName);
            if (flattenedRow == null) throw new System.ArgumentException($"No package reference matching {idOrName}");

            return flattenedRow;
        }

        public static PackageReference? GetByIdOrNameOrNull(this PackageReferenceCollection packageReferences, PackageReferenceIdOrName idOrName)
        {
            // Returns the first match in collection order, so when several references match only
            // the first is returned.
            return packageReferences.FirstOrDefault(p => p.IsMatch(idOrName));
        }

        /// <summary>
        /// The reference whose name matches <paramref name="name"/> (see NameMatches); throws when the
        /// collection holds none.
        /// </summary>
        public static PackageReference GetByName(this PackageReferenceCollection packageReferences, string name)
        {
            return packageReferences.FirstOrDefault(p => p.NameMatches(name))
                   ?? throw new System.Collections.Generic.KeyNotFoundException($"No package reference named '{name}'");
        }

        /// <summary>
        /// The reference whose name matches <paramref name="name"/> (see NameMatches), as a
        /// success; a failure when the collection holds none.
        /// </summary>
        public static IResult<PackageReference> TryGetByName(this PackageReferenceCollection packageReferences, string? name)
        {
            var package = packageReferences.FirstOrDefault(p => p.NameMatches(name));
            return package is not null
                ? Result<PackageReference>.Success(package)
                : Result<PackageReference>.Failed($"No package reference named '{name}'");
        }

        /// <summary>
        /// True when both collections hold the same package references, in any order: each one
        /// matched by id, name, package, feed, acquisition location, version, inputs reference and
        /// properties.
        /// </summary>
        public static bool AreEquivalent(this PackageReferenceCollection packageReferences, PackageReferenceCollection other)
        {
            if (packageReferences.Count != other.Count) return false;

            var unmatched = other.ToList();
            foreach (var package in packageReferences)
            {
                var match = unmatched.FirstOrDefault(o => AreEquivalent(package, o));
                if (match == null) return false;
                unmatched.Remove(match);
            }

            return true;
        }

        static bool AreEquivalent(PackageReference a, PackageReference b)
            => a.Id == b.Id
               && a.Name == b.Name
               && a.PackageId == b.PackageId
               && Equals(a.FeedIdOrName, b.FeedIdOrName)
               && a.AcquisitionLocation == b.AcquisitionLocation
               && a.Version == b.Version
               && a.StepPackageInputsReferenceId == b.StepPackageInputsReferenceId
               && a.Properties.Count == b.Properties.Count
               && a.Properties.All(p => b.Properties.TryGetValue(p.Key, out var value) && value == p.Value);

        /// <summary>
        /// A new collection holding a deep copy of each reference.
        /// </summary>
        public static PackageReferenceCollection DeepClone(this PackageReferenceCollection packageReferences)
        {
            return new PackageReferenceCollection(packageReferences.Select(p => p.DeepClone()));
        }
    }
}
