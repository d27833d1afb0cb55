/*
 * Holds one rule's outcome: whether it was allowed, an optional reason and the violation action,
 * all fixed at construction.
 */
using Octopus.Core.Model.CompliancePolicies;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePolicyRuleOutput
{
    public bool Allowed { get; }
    public string? Reason { get; }
    public CompliancePolicyViolationAction Action { get; }

    public CompliancePolicyRuleOutput(bool allowed, string? reason, CompliancePolicyViolationAction action)
    {
        Allowed = allowed;
        Reason = reason;
        Action = action;
    }
}
