/*
 * Requests the compliance policies on one git ref, optionally narrowed by PartialName and paged by
 * Skip and Take. The answer is a GetAllCompliancePoliciesResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class GetAllCompliancePoliciesRequest : IRequest<GetAllCompliancePoliciesRequest, GetAllCompliancePoliciesResponse>, IOptionalPaginationRequest, ISystemScoped
{
    protected GetAllCompliancePoliciesRequest()
    {
    }

    public GetAllCompliancePoliciesRequest(GitUnknownRef gitRef)
    {
        GitRef = gitRef;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Skip and Take are nullable so that either can be left out. Their ranges are checked by the
    /// pagination validator attributes, not by code in this class.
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
