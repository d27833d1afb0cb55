/*
 * Serves a paged, optionally name-filtered list of compliance policies read from Git. Handle
 * checks the licence first. LoadPolicies then resolves the request's Git reference on a fixed
 * platform hub connection and queries every policy at that ref. FilterPolicies narrows them by
 * name, and the result is sorted by name and paged before being converted to resources. The
 * response also carries the page size, the filtered count and the count before filtering.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies
{
    public class GetAllCompliancePoliciesRequestHandler : IHandleRequest<MessageContracts.GetAllCompliancePoliciesRequest, MessageContracts.GetAllCompliancePoliciesResponse>
    {
        readonly IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery;
        private readonly IGitRefResolver gitReferenceResolver;
        private readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;

        public GetAllCompliancePoliciesRequestHandler(
            IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery,
            IGitRefResolver gitReferenceResolver,
            CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker)
        {
            this.policiesGitDocumentQuery = policiesGitDocumentQuery;
            this.gitReferenceResolver = gitReferenceResolver;
            this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        }

        public async Task<MessageContracts.GetAllCompliancePoliciesResponse> Handle(
            MessageContracts.GetAllCompliancePoliciesRequest request,
            CancellationToken cancellationToken)
        {
            // The licence check comes before any Git resolution or query.
            compliancePoliciesLicenseChecker.CheckAndThrow();

            var policies = await LoadPolicies(request.GitRef, cancellationToken);

            // ToArray materialises the filtered set because it is used twice: once for paging and
            // once for its Length in the response.
            var filteredPolicies = FilterPolicies(policies, request.PartialName).ToArray();

            var (skip, take) = request.GetPaginationValues();

            // Sorting by name comes before Skip and Take, so each page is cut from one order. For
            // example, skip 10 and take 5 over 23 filtered policies returns the 11th to 15th
            // names, and the response reports 23 alongside the unfiltered total.
            return new MessageContracts.GetAllCompliancePoliciesResponse(filteredPolicies
                                                            .OrderBy(p => p.Name)
                                                            .Skip(skip)
                                                            .Take(take)
                                                            .Select(p => p.ToResource())
                                                            .ToArray(),
                                                        take,
                                                        filteredPolicies.Length,
                                                        policies.Count);
        }

        async Task<IReadOnlyList<CompliancePolicy>> LoadPolicies(
            GitUnknownRef gitReference,
            CancellationToken cancellationToken)
        {
            var connectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var gitRef = await gitReferenceResolver.Resolve(connectionId, gitReference, cancellationToken);

            // A reference that cannot be resolved is reported as an argument error, not as an
            // empty list.
            if (gitRef == null)
            {
                throw new ArgumentException("Cannot get policies without a Git reference");
            }
            
            return await policiesGitDocumentQuery.QueryAsync(connectionId, gitRef, cancellationToken);
        }

        static IEnumerable<CompliancePolicy> FilterPolicies(IReadOnlyList<CompliancePolicy> policies, string? partialName)
        {
            // Null, empty or whitespace-only text means no filter, so every loaded policy is
            // returned.
            if (string.IsNullOrWhiteSpace(partialName))
            {
                return policies;
            }

            // This is a case-insensitive substring match: "pci" matches a policy named "Quarterly
            // PCI Check".
            return policies.Where(policy => policy.Name.Contains(partialName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
