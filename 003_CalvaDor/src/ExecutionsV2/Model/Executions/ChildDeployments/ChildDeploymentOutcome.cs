/*
 * Named outcome values for a finished child deployment, held as a case-sensitive string tiny type
 * with five predefined instances. IsSucceeded accepts both Succeeded and SucceededWithWarnings, so
 * HasWarnings is only true where IsSucceeded is too.
 */
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class ChildDeploymentOutcome : CaseSensitiveStringTinyType
{
    public static readonly ChildDeploymentOutcome Succeeded = new("Succeeded");
    public static readonly ChildDeploymentOutcome SucceededWithWarnings = new("SucceededWithWarnings");
    public static readonly ChildDeploymentOutcome Failed = new("Failed");
    public static readonly ChildDeploymentOutcome Cancelled = new("Cancelled");
    public static readonly ChildDeploymentOutcome TimedOut = new("TimedOut");

    /// <summary>
    /// The constructor is public, so other values can be built; the Is* predicates compare against
    /// the static instances with ==.
    /// </summary>
    public ChildDeploymentOutcome(string value) : base(value)
    {
    }

    public bool IsSucceeded => this == Succeeded || this == SucceededWithWarnings;

    public bool IsFailed => this == Failed;

    public bool IsCancelled => this == Cancelled;

    public bool IsTimedOut => this == TimedOut;

    public bool HasWarnings => this == SucceededWithWarnings;
}
