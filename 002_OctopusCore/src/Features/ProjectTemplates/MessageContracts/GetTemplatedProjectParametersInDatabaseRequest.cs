/*
 * Asks for a database-stored project's template parameters and saved values;
 * GetTemplatedProjectParametersRequestHandler loads the project by ProjectId, runs the
 * non-version-controlled route check and keys the values by project id alone. Both properties are
 * [Required].
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetTemplatedProjectParametersInDatabaseRequest : IRequest<GetTemplatedProjectParametersInDatabaseRequest, GetTemplatedProjectParametersInDatabaseResponse>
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
