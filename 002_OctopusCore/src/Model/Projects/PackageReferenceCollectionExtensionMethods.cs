using System.Linq;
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
        /// A new collection holding a deep copy of each reference.
        /// </summary>
        public static PackageReferenceCollection DeepClone(this PackageReferenceCollection packageReferences)
        {
            return new PackageReferenceCollection(packageReferences.Select(p => p.DeepClone()));
        }
    }
}
