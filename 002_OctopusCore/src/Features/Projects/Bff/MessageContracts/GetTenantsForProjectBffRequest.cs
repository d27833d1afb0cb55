/*
 * Request contract for one page of the tenants linked to a project in a space, optionally narrowed
 * by name. The public constructor sets the space and project; paging and name stay null unless
 * assigned afterwards.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsForProjectBffRequest : IRequest<GetTenantsForProjectBffRequest, GetTenantsForProjectBffResponse>
{
    /// <summary>
    /// The protected parameterless constructor leaves both identifiers unset, so other code has to
    /// use the public constructor.
    /// </summary>
    protected GetTenantsForProjectBffRequest()
    {
    }

    public GetTenantsForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Optional]
    public int? PageNumber { get; set; }

    [Optional]
    public int? PageSize { get; set; }

    [Optional]
    public string? Name { get; set; }
}
