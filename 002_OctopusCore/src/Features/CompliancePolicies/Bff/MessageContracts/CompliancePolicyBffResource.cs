/*
 * A mutable response object holding one compliance policy's full content: its Rego sections,
 * violation settings and an optional lint warning. Its Id is not stored but is rebuilt from GitRef
 * and Slug each time it is read.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts;

public class CompliancePolicyBffResource(
    string name,
    string gitRef,
    string slug,
    string description,
    string scopeRego,
    string conditionsRego,
    string violationReason,
    string violationAction,
    CompliancePolicySummaryWarning? warning)
{
    /// <summary>
    /// Computed on every read, so changing GitRef or Slug changes Id. GitRef must be a string that
    /// ToGitRef can parse.
    /// </summary>
    public string Id  => new CompliancePolicyIdentifier(GitRef.ToGitRef(), Slug).ToString();

    public string Name { get; set; } = name;
    public string GitRef { get; set; } = gitRef;
    public string Slug { get; set; } = slug;
    public string Description { get; set; } = description;
    public string ScopeRego { get; set; } = scopeRego;

    public string ConditionsRego { get; set; } = conditionsRego;

    public string ViolationReason { get; set; } = violationReason;

    /// <summary>
    /// The property is nullable even though the constructor parameter is not, so callers may clear
    /// it after construction.
    /// </summary>
    public string? ViolationAction { get; set; } = violationAction;

    public CompliancePolicySummaryWarning? Warning { get; set; } = warning;
}
