/*
 * Wraps the ProjectTemplateDeploymentProcessResource returned for a
 * ModifyProjectTemplateDeploymentProcessCommand, which names this type as its response.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyProjectTemplateDeploymentProcessResponse
{
    public ModifyProjectTemplateDeploymentProcessResponse(ProjectTemplateDeploymentProcessResource deploymentProcess)
    {
        DeploymentProcess = deploymentProcess;
    }

    /// <summary>
    /// Leaves DeploymentProcess null; only subclasses or reflection can call it.
    /// </summary>
    protected ModifyProjectTemplateDeploymentProcessResponse()
    {
    }

    [Required]
    public ProjectTemplateDeploymentProcessResource DeploymentProcess { get; set; }
}
