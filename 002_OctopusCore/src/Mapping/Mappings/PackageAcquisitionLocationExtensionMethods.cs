/*
 * Converts package acquisition location enum values into their resource counterparts, either one
 * at a time or a whole sequence into a list. The list method calls the single-value switch for
 * each element. Any value outside the three mapped cases throws ArgumentOutOfRangeException.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Mapping.Mappings;

public static class PackageAcquisitionLocationExtensionMethods
{
    public static IList<PackageAcquisitionLocationResource> ToPackageAcquisitionLocationResources(this IEnumerable<PackageAcquisitionLocation> source)
    {
        // ToList runs the mapping at once, so an unmapped value throws here and not later when the
        // caller enumerates the list.
        return source.Select(x => x.ToPackageAcquisitionLocationResource()).ToList();
    }

    public static PackageAcquisitionLocationResource ToPackageAcquisitionLocationResource(this PackageAcquisitionLocation source)
    {
        return source switch
        {
            PackageAcquisitionLocation.Server => PackageAcquisitionLocationResource.Server,
            PackageAcquisitionLocation.ExecutionTarget => PackageAcquisitionLocationResource.ExecutionTarget,
            PackageAcquisitionLocation.NotAcquired => PackageAcquisitionLocationResource.NotAcquired,
            _ => throw new ArgumentOutOfRangeException(nameof(source), source, null)
        };
    }
}
