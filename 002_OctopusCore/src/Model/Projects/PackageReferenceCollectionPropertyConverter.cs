/*
 * Converts a package reference collection to a plain list for export and back on import. Every
 * reference is deep-cloned in both directions, so neither side shares instances with the other.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Model.Projects
{
    public class PackageReferenceCollectionPropertyConverter : IExportablePropertyConverter<PackageReferenceCollection, List<PackageReference>>
    {
        public static PackageReferenceCollection Import(List<PackageReference> input)
        {
            return new PackageReferenceCollection(input.Select(x => x.DeepClone()));
        }

        public static List<PackageReference> Export(PackageReferenceCollection input)
        {
            return input.Select(x => x.DeepClone()).ToList();
        }
    }
}
