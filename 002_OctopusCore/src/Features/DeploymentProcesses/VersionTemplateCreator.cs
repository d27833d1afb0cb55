/*
 * Builds a VersionTemplate from a project's release versioning strategy. A donor package takes
 * priority, and the result names the package step and package reference that supply the version.
 * Otherwise a version template asks the release creation factory for the next version. With
 * neither set, the result is an empty VersionTemplate.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Features.DeploymentProcesses;

public class VersionTemplateCreator
{
    readonly IReleaseCreationFactory releaseCreationFactory;

    public VersionTemplateCreator(IReleaseCreationFactory releaseCreationFactory)
    {
        this.releaseCreationFactory = releaseCreationFactory;
    }
        
    public VersionTemplate Create(IReadOnlyCollection<DeploymentAction> packageSteps,
        VariableCollection variables,
        IReadOnlyCollection<Release> latestChannelReleases,
        ReleaseDeploymentSettings deploymentSettings,
        Project project,
        Channel channel,
        Func<IReadOnlyCollection<Channel>> loadProjectChannels)
    {
        // Precedence: when both DonorPackage and Template are set, only the donor package is used.
        if (deploymentSettings.VersioningStrategy.DonorPackage is not null)
            return CreateVersionFromDonorPackage(packageSteps, deploymentSettings);

        if (deploymentSettings.VersioningStrategy.Template is not null)
            return CreateVersionFromTemplate(variables, latestChannelReleases, project, deploymentSettings, channel, loadProjectChannels);

        return new VersionTemplate();
    }

    static VersionTemplate CreateVersionFromDonorPackage(IReadOnlyCollection<DeploymentAction> packageSteps,
        ReleaseDeploymentSettings deploymentSettings)
    {
        // The step is looked up by id or name. A missing step yields an empty VersionTemplate
        // rather than an error.
        var matchingPackageStep = packageSteps.GetOrNullByIdOrName(deploymentSettings.VersioningStrategy.DonorPackage.DeploymentActionId);
        if (matchingPackageStep is null)
            return new VersionTemplate();
        // If the step exists but the package reference does not, the result keeps the step name
        // and sets the reference name to null.
        var packageReference = matchingPackageStep.Packages.GetByIdOrNameOrNull(deploymentSettings.VersioningStrategy.DonorPackage.PackageReferenceId);

        return new VersionTemplate
        {
            VersioningPackageStepName = matchingPackageStep.Name,
            VersioningPackageReferenceName = packageReference?.Name
        };
    }

    VersionTemplate CreateVersionFromTemplate(
        VariableCollection variables,
        IReadOnlyCollection<Release> latestChannelReleases,
        Project project,
        ReleaseDeploymentSettings deploymentSettings,
        Channel channel,
        Func<IReadOnlyCollection<Channel>> loadProjectChannels)
    {
        return new VersionTemplate
        {
            NextVersionIncrement = releaseCreationFactory.GetVersionFromTemplate(project, deploymentSettings, channel.Id.ToChannelId(), variables, latestChannelReleases, loadProjectChannels())
        };
    }
}
