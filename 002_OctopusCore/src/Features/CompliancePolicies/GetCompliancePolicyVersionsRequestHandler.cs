/*
 * Lists the published versions of one compliance policy, newest first, one page at a time. After
 * the licence check, the versions store is queried for entries whose PolicySlug equals the request
 * slug, ordered by PublishedDate descending. Skip and Take from the request's pagination values
 * are applied to the query before it runs, and each version is then converted to a resource.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CompliancePolicies
{
    public class GetCompliancePolicyVersionsRequestHandler : IHandleRequest<MessageContracts.GetCompliancePolicyVersionsRequest, MessageContracts.CompliancePolicyVersionResource[]>
    {
        readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
        readonly IReadOnlyDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsDocumentStore;

        public GetCompliancePolicyVersionsRequestHandler(
            CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
            IReadOnlyDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsDocumentStore)
        {
            this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
            this.policyVersionsDocumentStore = policyVersionsDocumentStore;
        }

        public async Task<MessageContracts.CompliancePolicyVersionResource[]> Handle(
            MessageContracts.GetCompliancePolicyVersionsRequest request,
            CancellationToken cancellationToken)
        {
            compliancePoliciesLicenseChecker.CheckAndThrow();

            var (skip, take) = request.GetPaginationValues();

            // An unknown slug matches nothing and yields an empty array, not a not-found error.
            // For example, skip 0 and take 2 returns the two most recent versions.
            var policyVersions = policyVersionsDocumentStore.Query().Where(v => v.PolicySlug == request.Slug)
                .OrderByDescending(v => v.PublishedDate)
                .Skip(skip)
                .Take(take);

            return (await policyVersions.ToArrayAsync(cancellationToken))
                .Select(v => v.ToResource())
                .ToArray();
        }
    }
}
