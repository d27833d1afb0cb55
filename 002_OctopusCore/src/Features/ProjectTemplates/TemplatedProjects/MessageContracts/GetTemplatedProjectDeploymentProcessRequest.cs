/*
 * Experimental request for the deployment process of a project built from a template, located by
 * space and project id and carrying no Git reference. It is space scoped, so unlike the template
 * requests it holds a SpaceId. ProjectId is written with its full namespace because that namespace
 * is not imported here.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectDeploymentProcessRequest : IRequest<GetTemplatedProjectDeploymentProcessRequest, GetTemplatedProjectDeploymentProcessResponse>, ISpaceScoped
{
    public GetTemplatedProjectDeploymentProcessRequest(SpaceId spaceId, CalvaDor.MessageContracts.Features.Projects.ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    protected GetTemplatedProjectDeploymentProcessRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public CalvaDor.MessageContracts.Features.Projects.ProjectId ProjectId { get; set; }
}
