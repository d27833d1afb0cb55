/*
 * Names what happens when a policy is violated, using two shared instances, block and warn, with
 * block as the default. Merge combines two actions so that block wins, and Parse accepts only the
 * exact lowercase texts.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.CompliancePolicies;

public class CompliancePolicyViolationAction : TinyType<string>
{
    const string BlockAction = "block";
    const string WarnAction = "warn";

    public static readonly CompliancePolicyViolationAction Block = new(BlockAction);
    public static readonly CompliancePolicyViolationAction Warn = new(WarnAction);

    public static CompliancePolicyViolationAction Default => Block;

    CompliancePolicyViolationAction(string value) : base(value)
    {
    }

    /// <summary>
    /// Block from either side wins: Warn.Merge(Block) and Block.Merge(Warn) both give Block, and
    /// Warn.Merge(Warn) gives Warn. A null argument returns this unchanged.
    /// </summary>
    public CompliancePolicyViolationAction Merge(CompliancePolicyViolationAction? action)
    {
        if (action is null)
            return this;

        return action == Block ? Block : this;
    }

    /// <summary>
    /// The extra null check lets the compiler treat result as non-null, because TryParse's out
    /// parameter carries no nullability annotation tied to its return value.
    /// </summary>
    public static CompliancePolicyViolationAction Parse(string s, IFormatProvider? provider)
    {
        if (TryParse(s, provider, out var result) && result is not null)
            return result;

        throw new FormatException($"Cannot parse '{s}' to '{nameof(CompliancePolicyViolationAction)}'");
    }

    static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider,
        out CompliancePolicyViolationAction? result)
    {
        (var parsed, result) = s switch
        {
            BlockAction => (true, Block),
            WarnAction => (true, Warn),
            _ => (false, null)
        };

        return parsed;
    }

    public override string ToString() => Value;
}
