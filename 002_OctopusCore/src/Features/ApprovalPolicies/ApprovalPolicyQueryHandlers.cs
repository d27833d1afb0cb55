/*
 * Answers read requests for approval policies: one request returns a single policy by id, the
 * other returns a page of policies filtered by partial name. Both handlers map each stored policy
 * into a resource with the canonical tag name mapper, so tags come back in the same form as after
 * a create.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ApprovalPolicies.MessageContracts;
using Octopus.Core.Features.ApprovalPolicies.Mapping;
using Octopus.Core.Features.Capabilities;
using Octopus.Core.Features.Permissions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ApprovalPolicies
{
    public class GetApprovalPolicyByIdRequestHandler : IHandleRequest<GetApprovalPolicyByIdRequest, ApprovalPolicyResource>
    {
        private readonly IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetApprovalPolicyByIdRequestHandler(
            IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }
        
        public async Task<ApprovalPolicyResource> Handle(GetApprovalPolicyByIdRequest request,
            CancellationToken cancellationToken)
        {
            // The policy is fetched by id and mapped as is; this handler adds no checks of its
            // own.
            var policy = await approvalPolicyDocumentStore.GetAsync(request.Id, cancellationToken);
            return policy.ToApprovalPolicyResource(canonicalTagNameMapper);
        }
    }
    
    public class ListApprovalPoliciesRequestHandler : IHandleRequest<ListApprovalPoliciesRequest, PaginatedCollection<ApprovalPolicyResource>>
    {
        private readonly IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;

        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ListApprovalPoliciesRequestHandler(
            IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<PaginatedCollection<ApprovalPolicyResource>> Handle(ListApprovalPoliciesRequest request,
            CancellationToken cancellationToken)
        {
            var query = approvalPolicyDocumentStore.Query();
            
            // The query is filtered by partial name and then ordered by name, so that Skip and
            // Take pick the same rows from one call to the next. ToListWithCountAsync returns the
            // page together with the total number of matches, not just the page size.
            var (policies, totalResults) = await query
                .FilterByPartialName(request.partialName)
                .OrderBy(ap => ap.Name)
                .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);

            // The page is wrapped together with Take and the total count, so callers can work out
            // how many pages there are.
            return policies
                .Select(ap => ap.ToApprovalPolicyResource(canonicalTagNameMapper))
                .ToPaginatedCollection(request.Take, totalResults);
        }
    }
}
