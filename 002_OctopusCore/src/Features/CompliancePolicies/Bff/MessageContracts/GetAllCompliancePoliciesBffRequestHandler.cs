/*
 * Returns a paged list of compliance policies read from Git, filtered by name, each with an
 * optional lint warning. Handle checks the license and the feature toggle first. LoadPolicies then
 * resolves the Git reference and queries the policies, and FilterPolicies narrows them by name.
 * The matches are sorted and paged, only that page goes to LintPolicies, and BuildSummary joins
 * each policy with its warning.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence.Git;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;

public class GetAllCompliancePoliciesBffRequestHandler : IHandleRequest<GetAllCompliancePoliciesBffRequest, GetAllCompliancePoliciesBffResponse>
{
    readonly IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery;
    readonly IGitRefResolver gitReferenceResolver;
    readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
    readonly CompliancePoliciesFeatureToggle compliancePoliciesFeatureToggle;
    readonly ICompliancePolicyEngine compliancePolicyEngine;

    public GetAllCompliancePoliciesBffRequestHandler(IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery,
        IGitRefResolver gitReferenceResolver,
        CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
        CompliancePoliciesFeatureToggle compliancePoliciesFeatureToggle,
        ICompliancePolicyEngine compliancePolicyEngine)
    {
        this.policiesGitDocumentQuery = policiesGitDocumentQuery;
        this.gitReferenceResolver = gitReferenceResolver;
        this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        this.compliancePoliciesFeatureToggle = compliancePoliciesFeatureToggle;
        this.compliancePolicyEngine = compliancePolicyEngine;
    }

    public async Task<GetAllCompliancePoliciesBffResponse> Handle(GetAllCompliancePoliciesBffRequest request, CancellationToken cancellationToken)
    {
        // The license check runs before the toggle and before any Git access, so an unlicensed
        // call fails without loading anything.
        compliancePoliciesLicenseChecker.CheckAndThrow();

        // When the toggle is off, the code throws EntityNotFoundException, so the feature looks
        // absent to the caller.
        if (!await compliancePoliciesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Compliance policies feature toggle is not enabled.");
        }

        var policies = await LoadPolicies(request.GitRef, cancellationToken);
        var (skip, take) = request.GetPaginationValues();

        var matchingPolicies = FilterPolicies(policies, request.PartialName);
        // Sorting by name comes after filtering and before Skip/Take. For example, with 25
        // policies, 12 matching "prod", skip 10 and take 10, the page holds 2 policies,
        // FilteredItemsCount is 12 and TotalItemsCount is 25.
        var filteredPolicies = matchingPolicies.OrderBy(p => p.Name).Skip(skip).Take(take).ToArray();

        // Only the current page is linted, so the linting cost grows with page size, not with the
        // number of policies.
        var warnings = await LintPolicies(filteredPolicies, cancellationToken);

        // ItemsPerPage is the requested take, not the length of the page. The last page can be
        // shorter.
        return new GetAllCompliancePoliciesBffResponse(
            filteredPolicies.Select(p => BuildSummary(p, warnings.GetValueOrDefault(p.Id))).ToArray(),
            take,
            matchingPolicies.Count,
            policies.Count);
    }

    /// <summary>
    /// Lints the policies one at a time and records a warning, keyed by policy id, only for those
    /// that fail. Policies that pass get no entry.
    /// </summary>
    async Task<IReadOnlyDictionary<CompliancePolicyIdentifier, CompliancePolicySummaryWarning>> LintPolicies(CompliancePolicy[] policies, CancellationToken cancellationToken)
    {
        var warnings = new Dictionary<CompliancePolicyIdentifier, CompliancePolicySummaryWarning>();
        foreach (var policy in policies)
        {
            var result = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);
            if (!result.Passed)
            {
                // A single violation keeps its own message and details. Otherwise a generic
                // message is used, and the details join the violation messages, so "A" and "B"
                // become "A, B".
                var warning = result.Violations?.Length == 1
                    ? new CompliancePolicySummaryWarning(result.Violations[0].Message, result.Violations[0].Details)
                    : new CompliancePolicySummaryWarning("Have multiple errors", string.Join(", ", result.Violations.Select(v => v.Message)));
                // The indexer overwrites, so if two policies share an id, the later warning wins.
                warnings[policy.Id] = warning;
            }
        }

        return warnings.AsReadOnly();
    }

    async Task<IReadOnlyList<CompliancePolicy>> LoadPolicies(GitUnknownRef gitReference, CancellationToken cancellationToken)
    {
        // Policies are always read through one fixed PlatformHub connection, never through a
        // connection taken from the request.
        var connectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var resolved = await gitReferenceResolver.Resolve(connectionId, gitReference, cancellationToken);
        // A reference that cannot be resolved is rejected with ArgumentException before any
        // document query runs.
        if (resolved == null)
        {
            throw new ArgumentException("Cannot get compliance policies without a Git reference");
        }

        var content = await policiesGitDocumentQuery.QueryAsync(connectionId, resolved, cancellationToken);
        return content;
    }

    static IReadOnlyList<CompliancePolicy> FilterPolicies(IReadOnlyList<CompliancePolicy> policies, string partialName)
    {
        // Null, empty or whitespace-only names return the input list unchanged. Otherwise a policy
        // matches when its Name contains the text, ignoring case, so "prod" matches "Production
        // checks".
        if (string.IsNullOrWhiteSpace(partialName))
        {
            return policies;
        }

        return policies.Where(policy => policy.Name.Contains(partialName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    static CompliancePolicySummary BuildSummary(CompliancePolicy policy, CompliancePolicySummaryWarning warningMessage)
    {
        // The warning is the lookup default when the policy passed linting, and the Git ref is
        // given in canonical form.
        return new CompliancePolicySummary(policy.Name, policy.Id.GitRef.ToCanonicalName(), policy.Slug, policy.Description, warningMessage);
    }
}

/// <summary>
/// The counts describe all policies matching the filter and the unfiltered total, which lets the client show paging
/// information.
/// </summary>
public class GetAllCompliancePoliciesBffResponse : IResponse
{
    public GetAllCompliancePoliciesBffResponse(CompliancePolicySummary[] policies, int itemsPerPage, int filteredItemsCount, int totalItemsCount)
    {
        Policies = policies;
        ItemsPerPage = itemsPerPage;
        FilteredItemsCount = filteredItemsCount;
        TotalItemsCount = totalItemsCount;
    }

    [Required]
    public CompliancePolicySummary[] Policies { get; private set; }

    [Required]
    public int ItemsPerPage { get; private set; }

    [Required]
    public int FilteredItemsCount { get; private set; }

    [Required]
    public int TotalItemsCount { get; private set; }
}
