/*
 * Converts a project's package acquisition information into the executions planning model, keeping
 * the reference id.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageAcquisitionInformationToExecutionsPackageAcquisitionInformation
{
    public static PackageAcquisitionInformation Map(Octopus.Core.Model.Projects.PackageAcquisitionInformation packageAcquisitionInformation)
    {
        // The acquisition information is copied into a new dictionary, so later edits on either
        // side stay apart.
        return new PackageAcquisitionInformation(
            packageAcquisitionInformation.ReferenceId,
            new Dictionary<string, string>(packageAcquisitionInformation.AcquisitionInformation));
    }
}
