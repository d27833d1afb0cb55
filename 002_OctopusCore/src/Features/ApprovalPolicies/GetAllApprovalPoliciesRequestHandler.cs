/*
 * Answers a paged request for approval policies. It narrows the read-only store query by an
 * optional name fragment and orders the results by name. It then fetches one page together with
 * the total match count. Each policy is mapped to a resource with the canonical tag name mapper,
 * and the page is wrapped in a paginated collection.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.ApprovalPolicies.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ApprovalPolicies;

public class GetAllApprovalPoliciesRequestHandler : IHandleRequest<GetAllApprovalPoliciesRequest, CalvaDor.MessageContracts.PaginatedCollection<ApprovalPolicyResource>>
{
    readonly IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;

    public GetAllApprovalPoliciesRequestHandler(
        IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
        ICanonicalTagNameMapper canonicalTagNameMapper)
    {
        this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
    }

    public async Task<CalvaDor.MessageContracts.PaginatedCollection<ApprovalPolicyResource>> Handle(GetAllApprovalPoliciesRequest request,
        CancellationToken cancellationToken)
    {
        // Ordering comes before Skip/Take so that pages follow the name order. For example, Skip
        // 20 and Take 10 returns the 21st to 30th matching policies.
        var (approvals, totalResults) = await approvalPolicyDocumentStore.Query()
            .FilterByPartialName(request.partialName)
            .OrderBy(ap => ap.Name)
            .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

        // totalResults counts every match, not just this page, so callers can tell how many pages
        // remain.
        return approvals.Select(ap => ap.ToApprovalPolicyResource(canonicalTagNameMapper))
            .ToPaginatedCollection(request.Take, totalResults);
    }
}
