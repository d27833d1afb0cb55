/*
 * Records, for persistence, the verdict one compliance policy version gave during an evaluation,
 * keeping only the version id, verdict, reason and action from a rule result. Rows belong to an
 * EvaluatedCompliancePolicyTarget through EvaluatedCompliancePolicyTargetId, which the target's
 * mapping fills in, and the type is kept out of automatic auditing.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.CompliancePolicies;

[SkipAutomaticAuditing]
public class EvaluatedCompliancePolicyRule : IDocument<long>, INamed, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// The private setter means Entity Framework Core assigns the key, not callers.
    /// </summary>
    public long Id { get; private set; }
    public CompliancePolicyVerdict Verdict { get; }
    public string? Reason { get; }
    public CompliancePolicyViolationAction ViolationAction { get; }

    public long EvaluatedCompliancePolicyTargetId { get; private set; }

    public CompliancePolicyVersionId PolicyVersionId { get; }

    public string Name => nameof(EvaluatedCompliancePolicyRule);

    EvaluatedCompliancePolicyRule(CompliancePolicyVersionId policyVersionId,
        CompliancePolicyVerdict verdict,
        string? reason,
        CompliancePolicyViolationAction violationAction)
    {
        PolicyVersionId = policyVersionId;
        Verdict = verdict;
        Reason = reason;
        ViolationAction = violationAction;
    }

    /// <summary>
    /// Only the policy's Id is stored here, not the whole CompliancePolicyVersion.
    /// </summary>
    public static EvaluatedCompliancePolicyRule Create(CompliancePolicyRuleResult result) =>
        new(result.Policy.Id, result.Verdict, result.Reason, result.ViolationAction);
}

public class EvaluatedCompliancePolicyRuleEntityTypeConfiguration : IEntityTypeConfiguration<EvaluatedCompliancePolicyRule>
{
    public void Configure(EntityTypeBuilder<EvaluatedCompliancePolicyRule> builder)
    {
        builder.HasKey(nameof(EvaluatedCompliancePolicyRule.Id));
        builder.Property(e => e.PolicyVersionId).HasMaxLength(50).IsRequired();
        // The verdict is saved as its text and read back through Parse, so a stored string outside
        // the four known verdicts throws FormatException on load.
        builder.Property(e => e.Verdict).HasMaxLength(100)
            .IsRequired()
            .HasConversion(verdict => verdict.ToString(),
                sql => CompliancePolicyVerdict.Parse(sql, CultureInfo.InvariantCulture));
        // A length of -1 leaves the column without a fixed bound, and the reason may be null.
        builder.Property(e => e.Reason).HasMaxLength(-1).IsRequired(false);
        builder.Property(e => e.ViolationAction).HasMaxLength(50).IsRequired();
    }
}
