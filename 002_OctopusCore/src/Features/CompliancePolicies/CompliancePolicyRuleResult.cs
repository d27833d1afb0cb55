/*
 * Records the verdict of one compliance policy version and turns it into user-facing text: a
 * violation message, audit entries and task log entries. The factory methods set the verdict.
 * Invalid and OutOfScope use the default action, and Evaluated maps a boolean to Allowed or
 * Denied. Only the Invalid overload that takes an exception stores one. The output methods branch
 * on Verdict through Match and use iterators, so no entry is built until the sequence is
 * enumerated.
 */
using System.Text;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Diagnostics;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePolicyRuleResult
{
    public CompliancePolicyVersion Policy { get; }
    public CompliancePolicyVerdict Verdict { get; }
    public string? Reason { get; }
    public CompliancePolicyViolationAction ViolationAction { get; }
    public Exception? Exception { get; }

    /// <summary>
    /// An Invalid verdict counts as in scope but not evaluated, while OutOfScope is neither.
    /// </summary>
    public bool IsEvaluated => Verdict == CompliancePolicyVerdict.Allowed || Verdict == CompliancePolicyVerdict.Denied;
    public bool IsInScope => Verdict != CompliancePolicyVerdict.OutOfScope;

    public CompliancePolicyRuleResult(CompliancePolicyVersion policy, CompliancePolicyVerdict verdict, string? reason, CompliancePolicyViolationAction violationAction, Exception? exception)
    {
        Verdict = verdict;
        Reason = reason;
        ViolationAction = violationAction;
        Exception = exception;
        Policy = policy;
    }

    public static CompliancePolicyRuleResult Invalid(CompliancePolicyVersion policy, string reason) =>
        new(policy, CompliancePolicyVerdict.Invalid, reason, CompliancePolicyViolationAction.Default, null);

    public static CompliancePolicyRuleResult Invalid(CompliancePolicyVersion policy, string reason, Exception exception) =>
        new(policy, CompliancePolicyVerdict.Invalid, reason, CompliancePolicyViolationAction.Default, exception);

    public static CompliancePolicyRuleResult OutOfScope(CompliancePolicyVersion policy) =>
        new(policy, CompliancePolicyVerdict.OutOfScope, null, CompliancePolicyViolationAction.Default, null);

    public static CompliancePolicyRuleResult Evaluated(CompliancePolicyVersion policy, bool allowed, string? reason, CompliancePolicyViolationAction violationAction)
    {
        // Example: allowed false with action Warn gives Denied and keeps Warn, which later picks
        // the audit entry kind and log severity.
        var verdict = allowed ? CompliancePolicyVerdict.Allowed : CompliancePolicyVerdict.Denied;
        return new CompliancePolicyRuleResult(policy, verdict, reason, violationAction, null);
    }

    public string? ViolationMessage()
    {
        // Only a Denied verdict has a message, and every other verdict gives null.
        if (Verdict != CompliancePolicyVerdict.Denied)
            return null;

        // A whitespace-only reason such as "  " counts as missing, so the policy name is returned
        // instead.
        if (!string.IsNullOrWhiteSpace(Reason))
            return Reason;

        return Policy.Name;
    }

    public IEnumerable<EvaluatedCompliancePolicyTarget.RuleAuditEntry> AuditEntries()
    {
        // Match is given four handlers. The first two build one entry marked compliant or
        // non-compliant, and the last two yield nothing.
        return Verdict.Match(() => EvaluatedEntries(true), () => EvaluatedEntries(false), Enumerable.Empty<EvaluatedCompliancePolicyTarget.RuleAuditEntry>, Enumerable.Empty<EvaluatedCompliancePolicyTarget.RuleAuditEntry>);

        IEnumerable<EvaluatedCompliancePolicyTarget.RuleAuditEntry> EvaluatedEntries(bool isCompliant)
        {
            // The details text lists name, slug, version, verdict and action one per line, and
            // adds a reason line only when the reason is not blank.
            var sb = new StringBuilder();
            sb.Append("Policy: ").AppendLine(Policy.Name);
            sb.Append("PolicySlug: ").AppendLine(Policy.PolicySlug);
            sb.Append("Version: ").AppendLine(Policy.Version);
            var verdictText = isCompliant ? "Compliant" : "Non-compliant";
            sb.Append("Verdict: ").AppendLine(verdictText);
            sb.Append("Action: ").AppendLine(ViolationAction.ToString());
            if (!string.IsNullOrWhiteSpace(Reason))
            {
                sb.Append("Reason: ").AppendLine(Reason);
            }
            var details = sb.ToString();

            if (isCompliant)
            {
                yield return EvaluatedCompliancePolicyTarget.RuleAuditEntry.Compliant(Policy.Name, details);
                yield break;
            }

            // A non-compliant result is recorded as warned only for the Warn action, and any other
            // action, including Default, is recorded as blocked.
            if (ViolationAction == CompliancePolicyViolationAction.Warn)
            {
                yield return EvaluatedCompliancePolicyTarget.RuleAuditEntry.NonCompliantWarned(Policy.Name, details);
                yield break;
            }

            yield return EvaluatedCompliancePolicyTarget.RuleAuditEntry.NonCompliantBlocked(Policy.Name, details);
        }
    }

    public IEnumerable<EvaluatedPolicyServerTaskLogEntry> BuildServerTaskLogEntries()
    {
        // The conditions entry is built once up front, and each handler that produces entries
        // appends it after its headline.
        var conditions = EvaluatedPolicyServerTaskLogEntry.Verbose("Policy \"{0}\" conditions:{1}{2}", Policy.Name, Environment.NewLine, Policy.Conditions);
        // The third handler yields nothing, and the fourth reports a skipped invalid policy at
        // verbose level.
        return Verdict.Match(Allowed, Denied, Enumerable.Empty<EvaluatedPolicyServerTaskLogEntry>, Skipped);

        IEnumerable<EvaluatedPolicyServerTaskLogEntry> Allowed()
        {
            yield return string.IsNullOrWhiteSpace(Reason)
                ? EvaluatedPolicyServerTaskLogEntry.Info("Compliant with policy \"{0}\"", Policy.Name)
                : EvaluatedPolicyServerTaskLogEntry.Info("Compliant with policy \"{0}\" ({1})", Policy.Name, Reason);
            yield return conditions;
        }

        IEnumerable<EvaluatedPolicyServerTaskLogEntry> Denied()
        {
            // Warn logs the denial as a warning, and every other action logs it as an error.
            var severity = ViolationAction == CompliancePolicyViolationAction.Warn ? LogCategory.Warning : LogCategory.Error;
            yield return string.IsNullOrWhiteSpace(Reason)
                ? EvaluatedPolicyServerTaskLogEntry.Log(severity, "Does not comply with policy \"{0}\"", Policy.Name)
                : EvaluatedPolicyServerTaskLogEntry.Log(severity, "Does not comply with policy \"{0}\" ({1})", Policy.Name, Reason);
            yield return conditions;
        }

        IEnumerable<EvaluatedPolicyServerTaskLogEntry> Skipped()
        {
            yield return string.IsNullOrWhiteSpace(Reason)
                ? EvaluatedPolicyServerTaskLogEntry.Verbose("Skipped evaluation of invalid policy \"{0}\"", Policy.Name)
                : EvaluatedPolicyServerTaskLogEntry.Verbose("Skipped evaluation of invalid policy \"{0}\" ({1})", Policy.Name, Reason);
            yield return conditions;
        }
    }
}
