using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Deployments.MessageContracts;

/// <summary>
/// Deploys one release to one environment for the tenants picked by name, by tag, or both.
/// </summary>
public class CreateDeploymentTenantedCommandV1
    : CreateExecutionCommandBaseV1<CreateDeploymentTenantedCommandV1, CreateDeploymentTenantedResponseV1>, ISpaceScoped
{
    /// <summary>
    /// The parameterless constructor lets serializers build the command before filling its
    /// properties.
    /// </summary>
    protected CreateDeploymentTenantedCommandV1()
    {
    }

    public CreateDeploymentTenantedCommandV1(SpaceIdOrName spaceIdOrName,
        SpaceId spaceId,
        ProjectName projectName,
        DeploymentEnvironmentName environmentName,
        string releaseVersion)
        : base(spaceIdOrName,
            spaceId,
            projectName)
    {
        this.ReleaseVersion = releaseVersion;
        this.EnvironmentName = environmentName;
    }

    //we use the release version here, because there isn't really a way to reference a release
    //outside of the project it is in
    [Required(ErrorMessage = "Please specify the release to deploy.")]
    public string ReleaseVersion { get; set; }

    [Required(ErrorMessage = "Please specify the deployment environment.")]
    public DeploymentEnvironmentName EnvironmentName { get; set; }

    //use a tenant context, like when deploying in the UI
    // either a tenant name
    [Optional]
    public TenantName[] Tenants { get; set; } = Array.Empty<TenantName>();

    // or tag sets that represent a group of tenants
    [Optional]
    public TagCanonicalName[] TenantTags { get; set; } = Array.Empty<TagCanonicalName>();

    /// <summary>
    /// Null leaves the server's own default in place, unlike the plain bools in the bulk command.
    /// </summary>
    [Optional]
    public bool? ForcePackageRedeployment { get; set; }

    [Optional]
    public bool? UpdateVariableSnapshot { get; set; }
}
