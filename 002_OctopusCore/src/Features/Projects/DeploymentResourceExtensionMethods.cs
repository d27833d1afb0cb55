/*
 * Copies seven deployment-related values from a deployment settings resource onto a project
 * resource, overwriting what the project resource held; GetAllProjectsRequestHandler calls it for
 * projects not kept in Git.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public static class DeploymentResourceExtensionMethods
{
    public static void PolyfillDeploymentSettings(
        this ProjectResource projectResource,
        DeploymentSettingsResource sourceDeploymentSettingsResource
    )
    {
        projectResource.DeploymentChangesTemplate = sourceDeploymentSettingsResource.DeploymentChangesTemplate;
        projectResource.ReleaseNotesTemplate = sourceDeploymentSettingsResource.ReleaseNotesTemplate;
        projectResource.DefaultToSkipIfAlreadyInstalled = sourceDeploymentSettingsResource.DefaultToSkipIfAlreadyInstalled;
        // The source's ConnectivityPolicy lands in ProjectConnectivityPolicy; every other property
        // keeps its name on both sides.
        projectResource.ProjectConnectivityPolicy = sourceDeploymentSettingsResource.ConnectivityPolicy;
        projectResource.DefaultGuidedFailureMode = sourceDeploymentSettingsResource.DefaultGuidedFailureMode;
        projectResource.VersioningStrategy = sourceDeploymentSettingsResource.VersioningStrategy;
        projectResource.ForcePackageDownload = sourceDeploymentSettingsResource.ForcePackageDownload;
    }
}
