/*
 * Request contract for listing the compliance policies at a Git ref. It adds an optional
 * PartialName and optional Skip/Take paging values.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;

public class GetAllCompliancePoliciesBffRequest : IRequest<GetAllCompliancePoliciesBffRequest, GetAllCompliancePoliciesBffResponse>, IRequestMessageContract,
                                                  IOptionalPaginationRequest
{
    /// <summary>
    /// This constructor leaves GitRef unset, so it must be assigned before the request can meet its
    /// Required rule.
    /// </summary>
    public GetAllCompliancePoliciesBffRequest()
    {
    }

    public GetAllCompliancePoliciesBffRequest(GitUnknownRef gitRef)
    {
        GitRef = gitRef;
    }

    [Required] public GitUnknownRef GitRef { get; set; }
    [Optional] public string? PartialName { get; set; }

    /// <summary>
    /// Skip and Take stay null when the caller leaves them out, because the paging interface makes
    /// them optional.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}
