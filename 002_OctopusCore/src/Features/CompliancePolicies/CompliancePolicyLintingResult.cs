/*
 * Collects linting violations in two groups, scope and conditions, and reports pass or fail from
 * their combined count. The factory methods build either an empty success or a result holding a
 * single violation in one group.
 */
using Octopus.Core.Model.CompliancePolicies;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePolicyLintingResult
{
    public bool Passed => Violations.Length == 0;

    /// <summary>
    /// Concatenates scope then conditions into a new array on every access, so Passed and
    /// AllMessages each rebuild it.
    /// </summary>
    public Violation[] Violations => ScopeViolations.Concat(ConditionsViolations).ToArray();

    public Violation[] ScopeViolations { get; }

    public Violation[] ConditionsViolations { get; }

    public CompliancePolicyLintingResult(IEnumerable<Violation> scopeViolations, IEnumerable<Violation> conditionsViolations)
    {
        ScopeViolations = scopeViolations.ToArray();
        ConditionsViolations = conditionsViolations.ToArray();
    }

    public string AllMessages()
    {
        // Only messages are joined and details are dropped; with no violations the result is an
        // empty string.
        var messages = Violations.Select(v => v.Message);
        return string.Join(", ", messages);
    }

    public static CompliancePolicyLintingResult FailedScope(string message, string? details = null) => new([new Violation(message, details)], []);

    public static CompliancePolicyLintingResult FailedPolicy(string message, string? details = null)
    {
        var violation = new Violation(message, details);
        return new CompliancePolicyLintingResult([], [violation]);
    }

    public static CompliancePolicyLintingResult Succeed()
    {
        return new CompliancePolicyLintingResult(Array.Empty<Violation>(), Array.Empty<Violation>());
    }

    public record Violation(string Message, string? Details = null);
}
