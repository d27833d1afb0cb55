/*
 * Copies the release-relevant subset of a project's deployment settings into a new
 * ReleaseDeploymentSettings, one property at a time.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

public static class ReleaseDeploymentSettingsExtensionMethods
{
    /// <summary>
    /// Exactly six fields are copied into a fresh object, and any DeploymentSettings member not
    /// listed here is not carried over to the release copy.
    /// </summary>
    public static ReleaseDeploymentSettings ToReleaseDeploymentSettings(this DeploymentSettings settings)
    {
        return new ReleaseDeploymentSettings
        {
            ConnectivityPolicy = settings.ConnectivityPolicy,
            VersioningStrategy = settings.VersioningStrategy,
            DeploymentChangesTemplate = settings.DeploymentChangesTemplate,
            DefaultGuidedFailureMode = settings.DefaultGuidedFailureMode,
            DefaultToSkipIfAlreadyInstalled = settings.DefaultToSkipIfAlreadyInstalled,
            ForcePackageDownload = settings.ForcePackageDownload
        };
    }
}
