/*
 * Space-wide default retention rule for runbooks, which either keeps everything forever or keeps a
 * count of items or days. The constructor is protected, so instances come from the two static
 * factories. ToRetentionPolicy converts the stored settings into a runbook retention policy
 * object.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Releases;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Retention
{
    public class SpaceDefaultRunbookRetentionPolicy : SimpleRetentionPolicy
    {
        protected SpaceDefaultRunbookRetentionPolicy(SpaceId spaceId, string id, string name)
            : base(spaceId, id, name)
        {
        }

        public override RetentionType RetentionType => RetentionType.RunbookRetention;

        public void ModifyWithForeverDefaultPolicy()
        {
            Strategy = RetentionStrategy.Forever;
            QuantityToKeep = null;
            RetentionUnit = null;
        }

        public void ModifyWithCountDefaultPolicy(RetentionUnit newRetentionUnit, int newQuantityToKeep)
        {
            // The check runs before any assignment, so if it rejects the count the previous
            // settings remain.
            Ensure.IsGreaterThan(newQuantityToKeep, 0, "QuantityToKeep");

            Strategy = RetentionStrategy.Count;
            QuantityToKeep = newQuantityToKeep;
            RetentionUnit = newRetentionUnit;
        }

        public static SpaceDefaultRunbookRetentionPolicy CreateForeverPolicy(SpaceId spaceId, string id, string name)
        {
            var retentionPolicy = new SpaceDefaultRunbookRetentionPolicy(spaceId, id, name);
            retentionPolicy.ModifyWithForeverDefaultPolicy();
            return retentionPolicy;
        }

        public static SpaceDefaultRunbookRetentionPolicy CreateCountPolicy(SpaceId spaceId, string id, string name, int quantityToKeep, RetentionUnit retentionUnit)
        {
            var retentionPolicy = new SpaceDefaultRunbookRetentionPolicy(spaceId, id, name);
            retentionPolicy.ModifyWithCountDefaultPolicy(retentionUnit, quantityToKeep);
            return retentionPolicy;
        }

        public RunbookRetentionPolicy ToRetentionPolicy()
        {
            if (Strategy == RetentionStrategy.Forever)
                return new ForeverRunbookRetentionPolicy();

            // A missing quantity falls back to 100, and any unit other than Days, including null,
            // maps to Items. For example, Count with no quantity and no unit yields 100 items.
            if (Strategy == RetentionStrategy.Count)
                return new CountBasedRunbookRetentionPolicy(QuantityToKeep ?? 100, RetentionUnit == RetentionUnit.Days ? RunbookRetentionUnit.Days : RunbookRetentionUnit.Items);

            // Strategies other than Forever and Count throw here.
            throw new NotImplementedException();
        }
    }
}
