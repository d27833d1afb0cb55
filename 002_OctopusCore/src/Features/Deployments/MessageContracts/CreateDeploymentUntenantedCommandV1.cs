/*
 * Asks to deploy one release of a named project to one or more named environments, with no tenant
 * context. The release is identified by its version string. Space, project and the shared
 * execution options come from CreateExecutionCommandBaseV1, which takes this class and its
 * response type as type arguments.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Deployments.MessageContracts;

public class CreateDeploymentUntenantedCommandV1
    : CreateExecutionCommandBaseV1<CreateDeploymentUntenantedCommandV1, CreateDeploymentUntenantedResponseV1>, ISpaceScoped
{
    protected CreateDeploymentUntenantedCommandV1()
    {
    }

    /// <summary>
    /// Hands space and project to the base constructor; the base's optional settings keep their
    /// defaults until set.
    /// </summary>
    public CreateDeploymentUntenantedCommandV1(
        SpaceIdOrName spaceIdOrName,
        SpaceId spaceId,
        ProjectName projectName,
        DeploymentEnvironmentName[] environmentNames,
        string releaseVersion) : base(spaceIdOrName, spaceId, projectName)
    {
        this.ReleaseVersion = releaseVersion;
        this.EnvironmentNames = environmentNames;
    }

    //we use the release version here, because there isn't really a way to reference a release
    //outside of the project it is in
    [Required(ErrorMessage = "Please specify the release to deploy.")]
    public string ReleaseVersion { get; }

    /// <summary>
    /// Starts as an empty array, which the public constructor then replaces with the caller's
    /// array.
    /// </summary>
    [Required(ErrorMessage = "Please specify the deployment environment(s).")]
    public DeploymentEnvironmentName[] EnvironmentNames { get; set; } = Array.Empty<DeploymentEnvironmentName>();

    [Optional]
    public bool? ForcePackageRedeployment { get; set; }

    [Optional]
    public bool? UpdateVariableSnapshot { get; set; }
}
