/*
 * Message contracts for fetching one compliance policy by slug at a Git ref. The request's Slug
 * and GitRef are both required and start as null!, which keeps the nullable checks quiet for the
 * parameterless constructor. The response wraps a single CompliancePolicyBffResource that is set
 * through its constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts
{
    [MessageContractAttribute]
    public class GetCompliancePolicyBySlugBffRequest : IRequest<GetCompliancePolicyBySlugBffRequest, GetCompliancePolicyBySlugBffResponse>
    {
        /// <summary>
        /// Leaves Slug and GitRef at null! until a caller sets them after construction.
        /// </summary>
        public GetCompliancePolicyBySlugBffRequest()
        {
        }

        public GetCompliancePolicyBySlugBffRequest(string slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }

        [Required]
        public string Slug { get; set; } = null!;

        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;
    }

    [MessageContractAttribute]
    public class GetCompliancePolicyBySlugBffResponse : IResponse
    {
        public GetCompliancePolicyBySlugBffResponse(CompliancePolicyBffResource policy)
        {
            Policy = policy;
        }

        [Required]
        public CompliancePolicyBffResource Policy { get; private set; }
    }
}
