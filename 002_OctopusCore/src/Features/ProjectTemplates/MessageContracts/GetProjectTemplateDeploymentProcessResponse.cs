/*
 * Experimental reply carrying a template's deployment process resource as its required result.
 * That resource type comes from the project-templates resources namespace rather than from the
 * message contract libraries.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetProjectTemplateDeploymentProcessResponse
{
    public GetProjectTemplateDeploymentProcessResponse(ProjectTemplateDeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    protected GetProjectTemplateDeploymentProcessResponse()
    {
    }

    [Required]
    public ProjectTemplateDeploymentProcessResource DeploymentProcess { get; set; }
}
