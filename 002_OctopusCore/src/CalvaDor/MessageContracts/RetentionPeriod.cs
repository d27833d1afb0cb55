using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A retention period as the API carries it: its strategy and, for the Count strategy, how many
/// days or items to keep.
/// </summary>
public class RetentionPeriod
{
    public RetentionPeriod(int quantityToKeep, RetentionUnit unit)
        : this(RetentionPeriodStrategy.Count, quantityToKeep, unit)
    {
    }

    public RetentionPeriod(RetentionPeriodStrategy strategy, int quantityToKeep, RetentionUnit unit)
    {
        Strategy = strategy;
        QuantityToKeep = quantityToKeep;
        Unit = unit;
    }

    public RetentionPeriodStrategy Strategy { get; set; }

    public int QuantityToKeep { get; set; }

    public RetentionUnit Unit { get; set; }

    public bool ShouldKeepForever => Strategy == RetentionPeriodStrategy.Forever || (Strategy == RetentionPeriodStrategy.Count && QuantityToKeep == 0);

    public static RetentionPeriod Default() => new(RetentionPeriodStrategy.Default, 0, RetentionUnit.Items);

    public static RetentionPeriod Forever() => new(RetentionPeriodStrategy.Forever, 0, RetentionUnit.Items);
}
