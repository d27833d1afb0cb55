/*
 * Maps compliance policy domain objects to resources: a policy either to its public resource or to
 * the frontend resource that carries an optional summary warning, and a policy version to its
 * version resource. Both policy mappings use the canonical name of the policy's Git reference and
 * take the Rego text from the scope and the conditions.
 */
using Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;
using Octopus.Core.Features.CompliancePolicies.MessageContracts;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Git;

namespace Octopus.Core.Features.CompliancePolicies;

public static class CompliancePolicyExtensionMethods
{
    /// <summary>
    /// A policy without a violation action is reported with the Default action's value, so neither
    /// policy resource gets a null action.
    /// </summary>
    public static CompliancePolicyResource ToResource(this CompliancePolicy policy)
        => new(
            policy.Name,
            policy.Id.GitRef.ToCanonicalName(),
            policy.Slug,
            policy.Description,
            policy.Scope.Rego,
            policy.Conditions.Rego,
            policy.ViolationReason,
            policy.ViolationAction?.Value ?? CompliancePolicyViolationAction.Default.Value);

    public static CompliancePolicyBffResource ToBffResource(this CompliancePolicy policy, CompliancePolicySummaryWarning? warning = null)
        => new(
            policy.Name,
            policy.Id.GitRef.ToCanonicalName(),
            policy.Slug,
            policy.Description,
            policy.Scope.Rego,
            policy.Conditions.Rego,
            policy.ViolationReason,
            policy.ViolationAction?.Value ?? CompliancePolicyViolationAction.Default.Value,
            warning);

    /// <summary>
    /// Here the version's ViolationAction value is read directly, with no Default fallback.
    /// </summary>
    public static CompliancePolicyVersionResource ToResource(this CompliancePolicyVersion version)
        => new(version.Id.Value,
            version.PolicySlug,
            version.Version,
            version.PublishedDate,
            version.GitRef.Value,
            version.GitCommit,
            version.Name,
            version.Description,
            version.ViolationReason,
            version.ViolationAction.Value,
            version.Scope,
            version.Conditions,
            version.IsActive);
}
