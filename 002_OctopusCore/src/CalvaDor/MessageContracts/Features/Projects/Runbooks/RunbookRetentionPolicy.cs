namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// How long a runbook's runs are kept: the space's default, for ever, or a count of runs or days.
/// </summary>
public class RunbookRetentionPolicy
{
    public RunbookRetentionPolicy(RetentionPeriodStrategy strategy, int quantityToKeep, RunbookRetentionUnit unit)
    {
        Strategy = strategy;
        QuantityToKeep = quantityToKeep;
        Unit = unit;
    }

    public RetentionPeriodStrategy Strategy { get; set; }

    public int QuantityToKeep { get; set; }

    public RunbookRetentionUnit Unit { get; set; }

    public static RunbookRetentionPolicy Default() => new(RetentionPeriodStrategy.Default, 0, RunbookRetentionUnit.Items);

    public static RunbookRetentionPolicy Forever() => new(RetentionPeriodStrategy.Forever, 0, RunbookRetentionUnit.Items);

    public static RunbookRetentionPolicy Count(int quantityToKeep, RunbookRetentionUnit unit) => new(RetentionPeriodStrategy.Count, quantityToKeep, unit);
}
