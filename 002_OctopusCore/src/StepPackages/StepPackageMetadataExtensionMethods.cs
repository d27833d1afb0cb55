/*
 * Builds identifiers from package metadata. A deployment target identifier is produced only when
 * the step names a DeploymentTargetId and that id also appears in Dependencies, whose entry
 * supplies the version. In every other case the result is null.
 */
using Newtonsoft.Json.Linq;
using Octopus.Versioning;

namespace Octopus.Core.StepPackages;

public static class StepPackageMetadataExtensionMethods
{
    public static StepPackageTargetIdentifier? GetAssociatedDeploymentTargetIdentifier(this DeploymentStepMetadata metadata)
    {
        return metadata.DeploymentTargetId != null &&
               metadata.Dependencies.TryGetValue(metadata.DeploymentTargetId, out var deploymentTargetVersion)
            ? StepPackageTargetIdentifier.TryCreate(metadata.DeploymentTargetId, deploymentTargetVersion)
            : null;
    }

    public static StepPackageIdentifier GetStepPackageIdentifier(this IStepPackageMetadata stepPackageDocument)
    {
        // The version part of the identifier is the metadata Version's string form.
        return StepPackageIdentifier.Create(stepPackageDocument.Id, stepPackageDocument.Version.ToString());
    }
}
