/*
 * Request for the common template values of a project in a space, extending TemplateValueFilter
 * with library variable set filtering and paging. Unlike the branch list requests, Skip and Take
 * are plain ints marked Required rather than nullable.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetCommonTemplateValuesForProjectBffRequest : TemplateValueFilter, IRequest<GetCommonTemplateValuesForProjectBffRequest, GetCommonTemplateValuesForProjectBffResponse>, IPaginationRequest
{
    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// Defaults to an empty array, so readers never see null when no IDs are given.
    /// </summary>
    [Optional]
    public LibraryVariableSetId[] FilterByLibraryVariableSetIds { get; set; } = Array.Empty<LibraryVariableSetId>();

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }

    [Optional]
    public bool UseInlineEditing { get; set; } = true;

    /// <summary>
    /// Skip and Take are not set here, so they stay 0 unless assigned, and UseInlineEditing stays
    /// true.
    /// </summary>
    public GetCommonTemplateValuesForProjectBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    protected GetCommonTemplateValuesForProjectBffRequest() { }
}
