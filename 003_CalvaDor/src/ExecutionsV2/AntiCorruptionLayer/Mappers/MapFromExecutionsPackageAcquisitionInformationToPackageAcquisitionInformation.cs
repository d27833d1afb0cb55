/*
 * Copies planning package acquisition information into the core model type of the same name, which
 * is why the return type is fully qualified.
 */
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsPackageAcquisitionInformationToPackageAcquisitionInformation
    {
        public static Octopus.Core.Model.Projects.PackageAcquisitionInformation Map(PackageAcquisitionInformation packageAcquisitionInformation)
        {
            var model = new Octopus.Core.Model.Projects.PackageAcquisitionInformation(packageAcquisitionInformation.ReferenceId);

            // The entries are appended through AddRange to the collection the new model already
            // exposes, rather than assigned to it.
            model.AcquisitionInformation.AddRange(packageAcquisitionInformation.AcquisitionInformation);

            return model;
        }
    }
}
