using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts;

/// <summary>
/// How a retention period keeps things: the space's default, for ever, or a count of days or items.
/// Callers compare it with == (it is a tiny type, not an enum) and contracts default it to null!.
/// </summary>
public class RetentionPeriodStrategy : CaseInsensitiveStringTinyType
{
    public RetentionPeriodStrategy(string value) : base(value)
    {
    }

    public static RetentionPeriodStrategy Default = new(nameof(Default));
    public static RetentionPeriodStrategy Forever = new(nameof(Forever));
    public static RetentionPeriodStrategy Count = new(nameof(Count));
}
