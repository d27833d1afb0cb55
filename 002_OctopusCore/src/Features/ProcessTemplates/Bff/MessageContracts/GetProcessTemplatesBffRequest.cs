/*
 * Request listing process templates at a git reference, optionally filtered by part of a name and
 * optionally paged. Only GitRef is set by the constructor; PartialName, Skip and Take are nullable
 * and may be left out.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplatesBffRequest : IRequest<GetProcessTemplatesBffRequest, GetProcessTemplatesBffResponse>, IOptionalPaginationRequest
{
    //Needed for serialization and deserialization
    protected GetProcessTemplatesBffRequest()
    {
    }

    public GetProcessTemplatesBffRequest(GitUnknownRef gitRef)
    {
        GitRef = gitRef;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }
    [Optional]
    public string? PartialName { get; set; }
    /// <summary>
    /// Null here means the caller sent no value, which is distinct from an explicit zero.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }
    /// <summary>
    /// The number of process templates to retrieve.
    /// </summary>
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
