/*
 * Experimental reply wrapping a templated project's deployment process resource as its single
 * required property. The public constructor fills it, and the protected constructor leaves it
 * unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectDeploymentProcessResponse
{
    public GetTemplatedProjectDeploymentProcessResponse(TemplatedProjectDeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    protected GetTemplatedProjectDeploymentProcessResponse()
    {
    }

    [Required]
    public TemplatedProjectDeploymentProcessResource DeploymentProcess { get; set; }
}
