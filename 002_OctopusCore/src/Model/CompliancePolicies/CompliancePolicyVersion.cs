/*
 * Holds one published, immutable version of a compliance policy, identified by policy slug and
 * version, together with the Git reference and commit it came from and its rule text. Whether the
 * version is active is read from a private ActiveVersion navigation, which the persistence mapping
 * fills in by the name exposed in PropertyActiveVersion. EvaluatedResult turns a raw rule output
 * into a result that falls back on this version's own reason and action. ForLinting passes the
 * slug, scope and conditions on for linting.
 */
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.CompliancePolicies;

[UniqueConstraint("CompliancePolicyVersionVersionUniquePerPolicySlug",
    "A compliance policy with this version already exists. Please choose a new version.",
    new[] { nameof(Version), nameof(PolicySlug) })]
public class CompliancePolicyVersion : Aggregate, IId<CompliancePolicyVersionId>
{
    // This is internal so the entity configuration can map the private navigation by name without
    // exposing it publicly.
    internal const string PropertyActiveVersion = nameof(ActiveVersion);

    public CompliancePolicyVersionId Id { get; }
    public string PolicySlug { get; }
    public string Version { get; }
    public DateTimeOffset PublishedDate { get; }
    public GitNamedRef GitRef { get; }
    public GitCommit GitCommit { get; }
    public string Name { get; }
    public string Description { get; }
    public string? ViolationReason { get; }
    public CompliancePolicyViolationAction ViolationAction { get; }
    public string? Scope { get; }
    public string Conditions { get; }

    public bool IsActive => ActiveVersion is not null;

    ActiveCompliancePolicyVersion? ActiveVersion { get; set; }

    public CompliancePolicyVersion(CompliancePolicyVersionId id,
        string policySlug,
        string version,
        DateTimeOffset publishedDate,
        GitNamedRef gitRef,
        GitCommit gitCommit,
        string name,
        string description,
        string? violationReason,
        CompliancePolicyViolationAction violationAction,
        string? scope,
        string conditions)
    {
        Id = id;
        PolicySlug = policySlug;
        Version = version;
        PublishedDate = publishedDate;
        GitRef = gitRef;
        GitCommit = gitCommit;
        Name = name;
        Description = description;
        ViolationReason = violationReason;
        ViolationAction = violationAction;
        Scope = scope;
        Conditions = conditions;
    }

    // The reason is the output's reason if it is not blank. Otherwise a denied output uses a
    // non-blank ViolationReason, and every other case gets null. For example, Allowed=false with a
    // blank Reason and ViolationReason "Unsigned" gives "Unsigned", while the same with
    // Allowed=true gives null. The output's Action wins over ViolationAction whenever it is not
    // null.
    public CompliancePolicyRuleResult EvaluatedResult(CompliancePolicyRuleOutput output) =>
        CompliancePolicyRuleResult.Evaluated(this,
            output.Allowed,
            !string.IsNullOrWhiteSpace(output.Reason)
                ? output.Reason
                : !output.Allowed && !string.IsNullOrWhiteSpace(ViolationReason)
                    ? ViolationReason
                    : null,
            output.Action ?? ViolationAction);

    public LintingCompliancePolicy ForLinting() => new(PolicySlug, Scope, Conditions);
}
