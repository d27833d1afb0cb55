/*
 * Models a compliance policy outcome as one of two cases: not evaluated, or evaluated with
 * per-rule results. Results are built through the base class factories. Callers consume them with
 * Execute, which has one path per case, or with Match, which also splits evaluated results into
 * allowed, warned and denied. An evaluated result folds its rules once, in the constructor, into
 * an overall verdict, a combined message and a merged violation action, and it can also produce
 * task log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.CompliancePolicies;

namespace Octopus.Core.Features.CompliancePolicies;

public class NotEvaluatedCompliancePolicyResult : CompliancePolicyEvaluationResult
{
    /// <summary>
    /// Shared instance; this case holds no data, so NotEvaluated() returns this same object every
    /// time.
    /// </summary>
    public static readonly NotEvaluatedCompliancePolicyResult Instance = new();

    public override async Task Execute(Func<NotEvaluatedCompliancePolicyResult, CancellationToken, Task> notEvaluated, Func<EvaluatedCompliancePolicyResult, CancellationToken, Task> evaluated, CancellationToken cancellationToken)
    {
        await notEvaluated(this, cancellationToken);
    }

    public override T Match<T>(Func<NotEvaluatedCompliancePolicyResult, T> notEvaluated, Func<EvaluatedCompliancePolicyResult, T> allowed, Func<EvaluatedCompliancePolicyResult, T> warned, Func<EvaluatedCompliancePolicyResult, T> denied)
    {
        return notEvaluated(this);
    }
}

public class EvaluatedCompliancePolicyResult : CompliancePolicyEvaluationResult
{
    public string Input { get; }
    public CompliancePolicyRuleResult[] Rules { get; }
    public bool Allowed { get; }
    public bool Denied => !Allowed;

    public string? ViolationMessage { get; }
    public CompliancePolicyViolationAction ViolationAction { get; }

    /// <summary>
    /// Combine runs only here, so the verdict, message and action are fixed at construction.
    /// </summary>
    public EvaluatedCompliancePolicyResult(string input, CompliancePolicyRuleResult[] rules)
    {
        Input = input;
        Rules = rules;
        (Allowed, ViolationMessage, ViolationAction) = Combine(rules);
    }

    /// <summary>
    /// Falls back to a generic message when no denied rule supplied one, which includes the case
    /// where every rule was allowed.
    /// </summary>
    public string ViolationMessageOrDefault() => ViolationMessage ?? "Does not comply with compliance policies";

    /// <summary>
    /// Any Denied verdict makes the whole result not allowed. Only denied rules feed the action and
    /// the message, and rules with other verdicts are skipped. An empty array returns early as
    /// allowed, with no message and the Default action.
    /// </summary>
    private static (bool Allowed, string? ViolationMessage, CompliancePolicyViolationAction ViolationAction) Combine(CompliancePolicyRuleResult[] rules)
    {
        if (rules.Length == 0)
        {
            return (true, null, CompliancePolicyViolationAction.Default);
        }

        var allowed = true;
        var messages = new List<string>();
        CompliancePolicyViolationAction? violationAction = null;

        foreach (var rule in rules)
        {
            if (rule.Verdict == CompliancePolicyVerdict.Denied)
            {
                allowed = false;
                // The running action starts as null, so the first denial's action is merged with
                // nothing; how two actions combine is decided by Merge.
                violationAction = rule.ViolationAction.Merge(violationAction);
                var message = rule.ViolationMessage();
                if (message != null) messages.Add(message);
            }
        }

        // Example: denied rules with messages "a" and "b" give "Does not comply with compliance
        // policies: a, b.".
        var violationMessage = messages.Count > 0
            ? $"Does not comply with compliance policies: {string.Join(", ", messages)}."
            : null;

        // When no rule was denied, the action is still null here and falls back to Default.
        return (allowed, violationMessage, violationAction ?? CompliancePolicyViolationAction.Default);
    }

    public override async Task Execute(Func<NotEvaluatedCompliancePolicyResult, CancellationToken, Task> notEvaluated, Func<EvaluatedCompliancePolicyResult, CancellationToken, Task> evaluated, CancellationToken cancellationToken)
    {
        await evaluated(this, cancellationToken);
    }

    public override T Match<T>(Func<NotEvaluatedCompliancePolicyResult, T> notEvaluated, Func<EvaluatedCompliancePolicyResult, T> allowed, Func<EvaluatedCompliancePolicyResult, T> warned, Func<EvaluatedCompliancePolicyResult, T> denied)
    {
        // Allowed wins whatever the action is; otherwise a merged Warn routes to warned and any
        // other action routes to denied.
        if (Allowed) return allowed(this);
        return ViolationAction switch
        {
            var action when action == CompliancePolicyViolationAction.Warn => warned(this),
            _ => denied(this),
        };
    }

    /// <summary>
    /// Yields lazily: nothing if no rule is in scope; otherwise a header, then the input at verbose
    /// level, then each rule's own entries in order.
    /// </summary>
    public IEnumerable<EvaluatedPolicyServerTaskLogEntry> PrepareServiceTaskLogs()
    {
        if (!Rules.Any(r => r.IsInScope))
        {
            yield break;
        }

        yield return EvaluatedPolicyServerTaskLogEntry.Info("Apply compliance policies");
        yield return EvaluatedPolicyServerTaskLogEntry.Verbose("Input data provided to compliance policies:{0}{1}", Environment.NewLine, Input);

        foreach (var rule in Rules)
        {
            foreach (var line in rule.BuildServerTaskLogEntries())
            {
                yield return line;
            }
        }
    }
}

public abstract class CompliancePolicyEvaluationResult
{
    public static NotEvaluatedCompliancePolicyResult NotEvaluated() => NotEvaluatedCompliancePolicyResult.Instance;
    public static EvaluatedCompliancePolicyResult Evaluated(string input, CompliancePolicyRuleResult[] rules) => new(input, rules);

    /// <summary>
    /// Execute only tells evaluated from not evaluated; use Match when the allowed, warned and
    /// denied outcomes need different handling.
    /// </summary>
    public abstract Task Execute(Func<NotEvaluatedCompliancePolicyResult, CancellationToken, Task> notEvaluated, Func<EvaluatedCompliancePolicyResult, CancellationToken, Task> evaluated, CancellationToken cancellationToken);
    public abstract T Match<T>(Func<NotEvaluatedCompliancePolicyResult, T> notEvaluated, Func<EvaluatedCompliancePolicyResult, T> allowed, Func<EvaluatedCompliancePolicyResult, T> warned, Func<EvaluatedCompliancePolicyResult, T> denied);
}
