namespace Octopus.Core.Model.Lifecycles
{
    /// <summary>
    /// A quantity to keep measured in a unit (Days or Items); a quantity of zero means keep forever.
    /// </summary>
    public class RetentionPolicy
    {
        public RetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit)
        {
            QuantityToKeep = quantityToKeep;
            Unit = unit;
        }

        public int QuantityToKeep { get; }

        public RetentionPolicyUnit Unit { get; }

        public bool ShouldKeepForever => QuantityToKeep == 0;

        public static RetentionPolicy KeepForever() => new RetentionPolicy(0, RetentionPolicyUnit.Items);
    }
}
