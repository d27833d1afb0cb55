/*
 * Builds one page of compliance policy summaries from the policies stored at a Git reference on
 * the Platform Hub connection. After a license check, the request's reference is resolved and
 * every policy at that reference is queried; when some policy files fail to parse, each failing
 * file becomes an error summary and the policies that did parse are still used. Parsed policies
 * are filtered by partial name, ordered by name and paged, and only the policies on that page are
 * linted and matched against published and active version data. Each page summary carries its lint
 * warning and version details, and the error summaries follow the page.
 */
using Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;
using MessageContractsCompliancePolicySummaryWarning = Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts.CompliancePolicySummaryWarning;

namespace Octopus.Core.Features.CompliancePolicies.Bff;

public partial class GetAllCompliancePolicySummariesBffRequestHandler : IHandleRequest<GetAllCompliancePolicySummariesBffRequest, GetAllCompliancePolicySummariesBffResponse>
{
    /// <summary>
    /// Returns every policy stored at a resolved Git reference, or throws
    /// CompliancePolicyOclFileException when some files cannot be parsed.
    /// </summary>
    readonly IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery;
    readonly IGitRefResolver gitReferenceResolver;
    readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
    readonly ICompliancePolicyEngine compliancePolicyEngine;
    readonly IReadOnlyDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsStore;
    readonly IReadOnlyDocumentStore<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId> activePolicyVersionsStore;

    public GetAllCompliancePolicySummariesBffRequestHandler(
        IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> policiesGitDocumentQuery,
        IGitRefResolver gitReferenceResolver,
        CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
        ICompliancePolicyEngine compliancePolicyEngine,
        IReadOnlyDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsStore,
        IReadOnlyDocumentStore<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId> activePolicyVersionsStore)
    {
        this.policiesGitDocumentQuery = policiesGitDocumentQuery;
        this.gitReferenceResolver = gitReferenceResolver;
        this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        this.compliancePolicyEngine = compliancePolicyEngine;
        this.policyVersionsStore = policyVersionsStore;
        this.activePolicyVersionsStore = activePolicyVersionsStore;
    }

    public async Task<GetAllCompliancePolicySummariesBffResponse> Handle(GetAllCompliancePolicySummariesBffRequest request, CancellationToken cancellationToken)
    {
        // Runs before any Git access; when it throws, no reference is resolved and no policy is
        // read.
        compliancePoliciesLicenseChecker.CheckAndThrow();

        // Every lookup in this handler uses the same connection id, built from a fixed string.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        var resolvedRef = await gitReferenceResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
        // Only a GitRef result is accepted; any other result, including null, fails the `is not`
        // pattern and throws.
        if (resolvedRef is not GitRef gitRef)
        {
            throw new ArgumentException("Cannot get compliance policies without a Git reference");
        }

        var policyErrorLookup = new Dictionary<string, bool>();
        // Starts empty so the Concat in the final step adds nothing when every file parses.
        IReadOnlyList<CompliancePolicySummaryResource> errorSummaries = new List<CompliancePolicySummaryResource>();
        IReadOnlyList<CompliancePolicy> policies;
        try
        {
            policies = await policiesGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken);
        }
        catch (CompliancePolicyOclFileException ex)
        {
            // ToList runs the projection inside the catch, so each failing file gets exactly one
            // summary whose name and slug are both its bare file name.
            errorSummaries = ex.Exceptions.Select(e =>
            {
                policyErrorLookup.Add(e.FileInfo.BareName, true);
                // A TinyTypeMappingException can carry several messages, and they are joined with
                // newlines into one error string.
                var error = e.Exception is TinyTypeMappingException tinyTypeMappingException
                    ? string.Join('\n', tinyTypeMappingException.Messages)
                    : e.Exception.Message;
                return CompliancePolicySummaryResource.WithOclError(e.FileInfo.BareName, gitRef.ToCanonicalName(), e.FileInfo.BareName, error);
            }).ToList();

            // The exception still carries the policies that parsed, so a single bad file does not
            // hide the others.
            policies = ex.Policies;
        }

        var (skip, take) = request.GetPaginationValues();
        var matchingPolicies = FilterPolicies(policies, request.PartialName);
        // Ordering by name before Skip and Take keeps pages consistent between requests. For
        // example, skip 20 and take 10 return the 21st to 30th matches by name.
        var filteredPolicies = matchingPolicies
            .OrderBy(p => p.Name)
            .Skip(skip)
            .Take(take)
            .ToArray();

        // Linting and the version lookups run only for the current page, not for every match.
        var warnings = await LintPolicies(filteredPolicies, cancellationToken);
        var publishedPolicies = await LoadLatestPublishedVersions(filteredPolicies, cancellationToken);
        var activePolicies = await LoadActiveVersions(filteredPolicies, cancellationToken);

        // A policy that passed linting has no entry in warnings, so GetValueOrDefault gives it a
        // null warning. Error summaries are not filtered or paged, so they are appended to every
        // page.
        var summaries = filteredPolicies
            .Select(p => BuildSummary(p, warnings.GetValueOrDefault(p.Id), publishedPolicies, activePolicies))
            .Concat(errorSummaries)
            .ToArray();

        // The count is the number of name matches, not the page length, while the total is every
        // parsed policy before filtering.
        return new GetAllCompliancePolicySummariesBffResponse(summaries, take, matchingPolicies.Count, policies.Count);
    }

    /// <summary>
    /// Lints policies one at a time, each Lint call awaited in turn, and returns warnings only for
    /// policies that failed. Exactly one violation keeps its own message and details. Any other
    /// count gives a generic headline with all the violation messages joined by commas in the
    /// details.
    /// </summary>
    async Task<IReadOnlyDictionary<CompliancePolicyIdentifier, MessageContractsCompliancePolicySummaryWarning>> LintPolicies(CompliancePolicy[] policies, CancellationToken cancellationToken)
    {
        var warnings = new Dictionary<CompliancePolicyIdentifier, MessageContractsCompliancePolicySummaryWarning>();

        foreach (var policy in policies)
        {
            var lintingResult = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);

            if (!lintingResult.Passed)
            {
                MessageContractsCompliancePolicySummaryWarning warningMessage = lintingResult.Violations switch
                {
                    [var singleMessage] => new MessageContractsCompliancePolicySummaryWarning(singleMessage.Message, singleMessage.Details),
                    _ => new MessageContractsCompliancePolicySummaryWarning("Have multiple errors", string.Join(", ", lintingResult.Violations.Select(v => v.Message)))
                };

                // The indexer replaces an earlier entry for the same id instead of throwing.
                warnings[policy.Id] = warningMessage;
            }
        }

        return warnings.AsReadOnly();
    }

    /// <summary>
    /// A null, empty or whitespace partialName returns the input list unchanged. Otherwise names
    /// are matched as case-insensitive substrings; for example, "prod" matches "Production gate".
    /// </summary>
    static IReadOnlyList<CompliancePolicy> FilterPolicies(IReadOnlyList<CompliancePolicy> policies, string partialName)
    {
        if (string.IsNullOrWhiteSpace(partialName))
        {
            return policies;
        }

        return policies.Where(policy => policy.Name.Contains(partialName, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Both version dictionaries are keyed by slug. A policy with no entry in either one gets null
    /// for the matching version and date fields.
    /// </summary>
    static CompliancePolicySummaryResource BuildSummary(
        CompliancePolicy policy,
        MessageContractsCompliancePolicySummaryWarning warningMessage,
        IReadOnlyDictionary<string, CompliancePolicyVersion> publishedVersions,
        IReadOnlyDictionary<string, ActiveCompliancePolicyVersion> activeVersions)
    {
        var publishedVersion = publishedVersions.GetValueOrDefault(policy.Slug);
        var activeVersion = activeVersions.GetValueOrDefault(policy.Slug);

        return new CompliancePolicySummaryResource(
            name: policy.Name,
            gitRef: policy.Id.GitRef.ToCanonicalName(),
            slug: policy.Slug,
            description: policy.Description,
            warning: warningMessage,
            lastPublishedVersion: publishedVersion?.Version,
            lastPublishedDate: publishedVersion?.PublishedDate,
            activeVersion: activeVersion?.Version);
    }
}
