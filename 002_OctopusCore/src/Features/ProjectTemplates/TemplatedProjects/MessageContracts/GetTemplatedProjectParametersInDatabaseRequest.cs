/*
 * Experimental, space-scoped request for a templated project's parameter definitions and current
 * values when the project is stored in the database. It therefore names only the space and the
 * project, with no Git reference. Its paired response returns both the parameter list and the
 * value map.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectParametersInDatabaseRequest : IRequest<GetTemplatedProjectParametersInDatabaseRequest, GetTemplatedProjectParametersInDatabaseResponse>, ISpaceScoped
{
    public GetTemplatedProjectParametersInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    protected GetTemplatedProjectParametersInDatabaseRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }
}
