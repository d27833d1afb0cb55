namespace Octopus.Core.Model.Lifecycles
{
    public class TentacleRetentionPolicy : RetentionPolicy
    {
        /// <summary>
        /// A policy that retains the specified quantity of releases measured in some unit (Days or Releases)
        /// </summary>
        public TentacleRetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit) : base(quantityToKeep, unit)
        {
        }

        public static TentacleRetentionPolicy KeepForever()
            => new TentacleRetentionPolicy(0, RetentionPolicyUnit.Items);

        public TentacleRetentionPolicy DeepClone() =>
            new TentacleRetentionPolicy(QuantityToKeep, Unit);
    }
}
