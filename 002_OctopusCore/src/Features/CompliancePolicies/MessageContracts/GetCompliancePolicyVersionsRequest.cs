/*
 * Requests the versions of one compliance policy, chosen by slug, as a
 * CompliancePolicyVersionResource array with optional Skip and Take paging. Unlike the other
 * lookups, it carries no git ref.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class GetCompliancePolicyVersionsRequest : IRequest<GetCompliancePolicyVersionsRequest, CompliancePolicyVersionResource[]>, IOptionalPaginationRequest, ISystemScoped
{
    [Required]
    public string Slug { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional] public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional] public int? Take { get; set; }

    protected GetCompliancePolicyVersionsRequest()
    {
    }

    /// <summary>
    /// Only Slug is set here, so Skip and Take stay null unless they are assigned after
    /// construction.
    /// </summary>
    public GetCompliancePolicyVersionsRequest(string slug) : this()
    {
        Slug = slug;
    }
}
