/*
 * Records the overall outcome of evaluating compliance policies against one target: the input that
 * was evaluated, when it happened, whether it was allowed, the combined violation action and one
 * EvaluatedCompliancePolicyRule per policy. Create builds the record from an evaluation result,
 * and Skipped builds an allowed record with no input or rules. AllowedToProceed lets a denied
 * target through when the action is warn. RuleAuditEntry pairs an audit event category with a rule
 * name and outcome for each of three audit cases.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.CompliancePolicies;

[SkipAutomaticAuditing]
public class EvaluatedCompliancePolicyTarget : IDocument<long>, INamed, IAmExcludedFromAuditFilterDocumentTypes
{
    public long Id { get; private set; }
    /// <summary>
    /// The private setter means only the factories, through object initializers, and Entity
    /// Framework Core assign this. The constructor leaves it unset.
    /// </summary>
    public CompliancePolicyTargetReference Target { get; private set; }

    /// <summary>
    /// The name comes from the target type, so Target must be set before Name is read.
    /// </summary>
    public string Name => Target.Type;

    public string Input { get; }
    public DateTimeOffset Timestamp { get; }
    public bool Allowed { get; }

    public CompliancePolicyViolationAction ViolationAction { get; }
    public ICollection<EvaluatedCompliancePolicyRule> Rules { get; private set; }
    /// <summary>
    /// Only a denied target with Block stops here. Allowed=false with Warn gives true,
    /// Allowed=false with Block gives false, and Allowed=true gives true whatever the action.
    /// </summary>
    public bool AllowedToProceed => Allowed || ViolationAction == CompliancePolicyViolationAction.Warn;

    EvaluatedCompliancePolicyTarget(string input, DateTimeOffset timestamp, bool allowed,
        CompliancePolicyViolationAction violationAction)
    {
        Input = input;
        Timestamp = timestamp;
        Allowed = allowed;
        ViolationAction = violationAction;
        Rules = new List<EvaluatedCompliancePolicyRule>();
    }

    public static EvaluatedCompliancePolicyTarget Create(CompliancePolicyTargetReference target,
        EvaluatedCompliancePolicyResult result, DateTimeOffset timestamp)
    {
        // Each rule result is copied into its own row, and the list becomes Rules so the rows are
        // saved together with the target.
        var rules = result.Rules.Select(EvaluatedCompliancePolicyRule.Create).ToList();
        return new EvaluatedCompliancePolicyTarget(result.Input, timestamp, result.Allowed, result.ViolationAction)
            { Target = target, Rules = rules };
    }

    /// <summary>
    /// Allowed is true here, so AllowedToProceed is true even though the action is the Block
    /// default.
    /// </summary>
    public static EvaluatedCompliancePolicyTarget Skipped(CompliancePolicyTargetReference target,
        DateTimeOffset timestamp) =>
        new(String.Empty, timestamp, true, CompliancePolicyViolationAction.Default)
            { Target = target, Rules = new List<EvaluatedCompliancePolicyRule>() };

    /// <summary>
    /// Each factory fixes the Allowed flag to match its event category, and only Compliant sets it
    /// to true.
    /// </summary>
    public class RuleAuditEntry
    {
        public EventCategory Category { get; }
        public string Name { get; }
        public bool Allowed { get; }
        public string? Details { get; }

        RuleAuditEntry(EventCategory category, string name, bool allowed, string? details)
        {
            Category = category;
            Name = name;
            Allowed = allowed;
            Details = details;
        }

        public static RuleAuditEntry Compliant(string name, string? details) =>
            new(EventCategory.CompliancePolicyEvaluatedCompliant, name, true, details);

        public static RuleAuditEntry NonCompliantBlocked(string name, string? details) =>
            new(EventCategory.CompliancePolicyEvaluatedNonCompliantBlocked, name, false, details);

        public static RuleAuditEntry NonCompliantWarned(string name, string? details) =>
            new(EventCategory.CompliancePolicyEvaluatedNonCompliantWarned, name, false, details);
    }
}

public class EvaluatedCompliancePolicyTargetEntityTypeConfiguration : IEntityTypeConfiguration<EvaluatedCompliancePolicyTarget>
{
    public void Configure(EntityTypeBuilder<EvaluatedCompliancePolicyTarget> builder)
    {
        builder.HasKey(nameof(EvaluatedCompliancePolicyTarget.Id));
        builder.Property(e => e.Input).HasMaxLength(-1).IsRequired();
        builder.Property(e => e.Allowed).IsRequired();
        builder.Property(e => e.Timestamp).IsRequired();
        builder.Property(e => e.ViolationAction).HasMaxLength(50).IsRequired();

        // Target is stored as two columns on this table, TargetType and TargetId, rather than in a
        // table of its own.
        builder.ComplexProperty(e => e.Target, idBuilder =>
        {
            idBuilder.Property(target => target.Type).HasColumnName("TargetType")
                .HasMaxLength(200)
                .IsRequired();
            idBuilder.Property(target => target.Id).HasColumnName("TargetId")
                .HasMaxLength(50)
                .IsRequired();
        });

        // This relationship gives each rule's EvaluatedCompliancePolicyTargetId its value when the
        // rules are saved with the target.
        builder.HasMany<EvaluatedCompliancePolicyRule>(e => e.Rules)
            .WithOne()
            .HasForeignKey(rule => rule.EvaluatedCompliancePolicyTargetId);
    }
}
