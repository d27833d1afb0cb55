namespace Octopus.Core.Model.Lifecycles
{
    public class ReleaseRetentionPolicy : RetentionPolicy
    {
        /// <summary>
        /// A policy that retains the specified quantity of releases measured in some unit (Days or Releases)
        /// </summary>
        public ReleaseRetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit) : base(quantityToKeep, unit)
        {
        }

        public static ReleaseRetentionPolicy KeepForever()
        {
            // A quantity of zero items is the value this class uses to mean keep forever.
            return new ReleaseRetentionPolicy(0, RetentionPolicyUnit.Items);
        }

        public ReleaseRetentionPolicy DeepClone()
        {
            // Both fields are value types, so a fresh instance holds no shared state.
            return new ReleaseRetentionPolicy(QuantityToKeep, Unit);
        }
    }
}
