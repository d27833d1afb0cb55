/*
 * Fetches a single compliance policy by its slug at a given git ref and returns a
 * CompliancePolicyResource. The protected empty constructor serves serialization, while the public
 * constructor sets both required fields.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.MessageContracts;

[MessageContract]
public class GetCompliancePolicyBySlugRequest : IRequest<GetCompliancePolicyBySlugRequest, CompliancePolicyResource>, ISystemScoped
{
    protected GetCompliancePolicyBySlugRequest()
    {
    }

    public GetCompliancePolicyBySlugRequest(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    [Required]
    public string Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}
