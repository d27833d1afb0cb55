/*
 * Paged request for the versions of one process template, identified by slug. Skip and Take are
 * required, non-nullable and carry pagination validators, unlike the optional pair on
 * GetProcessTemplatesBffRequest. If they are left unset, they hold zero.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVersionsBffRequest :
    IRequest<GetProcessTemplateVersionsBffRequest, GetProcessTemplateVersionsBffResponse>, IPaginationRequest
{
    protected GetProcessTemplateVersionsBffRequest()
    {
    }

    public GetProcessTemplateVersionsBffRequest(string slug)
    {
        Slug = slug;
    }

    [Required]
    public string Slug { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    /// <summary>
    /// The number of process template versions to retrieve.
    /// </summary>
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
}
