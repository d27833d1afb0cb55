/*
 * Returns one compliance policy, found by its slug at a Git reference on the Platform Hub
 * connection, along with a warning built from linting it. The license check comes first. The
 * reference is then resolved and the policy loaded; if nothing is found, the request fails with a
 * not-found error. The policy is linted, and the warning is null when it passes.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using MessageContractsCompliancePolicySummaryWarning = Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts.CompliancePolicySummaryWarning;
using MessageContractsGetCompliancePolicyBySlugBffRequest = Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts.GetCompliancePolicyBySlugBffRequest;
using MessageContractsGetCompliancePolicyBySlugBffResponse = Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts.GetCompliancePolicyBySlugBffResponse;

namespace Octopus.Core.Features.CompliancePolicies.Bff;

public class GetCompliancePolicyBySlugBffRequestHandler : IHandleRequest<MessageContractsGetCompliancePolicyBySlugBffRequest, MessageContractsGetCompliancePolicyBySlugBffResponse>
{
    readonly IReadOnlyDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore;
    readonly IGitRefResolver gitReferenceResolver;
    readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
    readonly ICompliancePolicyEngine compliancePolicyEngine;

    public GetCompliancePolicyBySlugBffRequestHandler(IReadOnlyDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore,
        IGitRefResolver gitReferenceResolver,
        CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
        ICompliancePolicyEngine compliancePolicyEngine)
    {
        this.policiesDocumentStore = policiesDocumentStore;
        this.gitReferenceResolver = gitReferenceResolver;
        this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        this.compliancePolicyEngine = compliancePolicyEngine;
    }

    public async Task<MessageContractsGetCompliancePolicyBySlugBffResponse> Handle(MessageContractsGetCompliancePolicyBySlugBffRequest request, CancellationToken cancellationToken)
    {
        // Runs first, so an unlicensed call fails before any Git lookup.
        compliancePoliciesLicenseChecker.CheckAndThrow();

        var policy = await LoadPolicy(request.Slug, request.GitRef, cancellationToken);

        // A missing slug at a valid reference becomes EntityNotFoundException, while an
        // unresolvable reference fails earlier inside LoadPolicy.
        if (policy is null)
        {
            throw new EntityNotFoundException($"Compliance policy with slug '{request.Slug}' not found.");
        }

        var warningMessage = await LintPolicy(policy, cancellationToken);

        return new MessageContractsGetCompliancePolicyBySlugBffResponse(policy.ToBffResource(warningMessage));
    }

    /// <summary>
    /// The store key combines the resolved reference and the slug, so the same slug can return
    /// different content at different references.
    /// </summary>
    async Task<CompliancePolicy?> LoadPolicy(string slug, GitUnknownRef gitReference, CancellationToken cancellationToken)
    {
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        var resolvedRef = await gitReferenceResolver.Resolve(platformHubConnectionId, gitReference, cancellationToken);

        // Any resolver result that is not a GitRef, including null, is rejected before the store
        // is queried.
        if (resolvedRef is not GitRef gitRef)
        {
            throw new ArgumentException("Cannot get compliance policy without a Git reference");
        }

        return await policiesDocumentStore.GetOrNullAsync(new CompliancePolicyIdentifier(gitRef, slug), cancellationToken);
    }

    /// <summary>
    /// Groups violations by the Rego section they came from, one labelled part per non-empty group.
    /// For example, a scope violation "a" and condition violations "b" and "c" give the details
    /// "Scope Rego: a, Conditions Rego: b, c".
    /// </summary>
    async Task<MessageContractsCompliancePolicySummaryWarning?> LintPolicy(CompliancePolicy policy, CancellationToken cancellationToken)
    {
        var lintingResult = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);

        if (lintingResult.Passed)
        {
            return null;
        }

        var errorMessages = new List<string>();

        // Empty groups are skipped so that no label appears without messages after it.
        if (lintingResult.ScopeViolations.Any())
        {
            var scopeViolations = string.Join(", ", lintingResult.ScopeViolations.Select(v => v.Message));
            errorMessages.Add($"Scope Rego: {scopeViolations}");
        }

        if (lintingResult.ConditionsViolations.Any())
        {
            var conditionsViolations = string.Join(", ", lintingResult.ConditionsViolations.Select(v => v.Message));
            errorMessages.Add($"Conditions Rego: {conditionsViolations}");
        }

        return new MessageContractsCompliancePolicySummaryWarning("Rego errors", string.Join(", ", errorMessages));
    }
}
