/*
 * Upgrade precondition that deletes database indexes the index maintainer does not expect.
 */
using System;
using Octopus.Core.RelationalStorage.Indexes;

namespace Octopus.Core.Initialization
{
    public class RemoveUnexpectedIndexesDatabaseUpgradePreCondition: IDatabaseUpgradePreCondition
    {
        readonly IndexMaintainer indexMaintainer;

        public RemoveUnexpectedIndexesDatabaseUpgradePreCondition(IndexMaintainer indexMaintainer)
            => this.indexMaintainer = indexMaintainer;

        /// <summary>
        /// Never throws. Any exception becomes false, with the full exception text in the message.
        /// </summary>
        public bool TryEnsurePreConditionIsSatisfied(out string message)
        {
            try
            {
                indexMaintainer.DeleteUnexpectedIndexes();
                message = "We've done our best to remove any unexpected database indexes.";
                return true;
            }
            catch (Exception ex)
            {
                message = $"An unexpected error happened when deleting unexpected indexes: {ex}";
                return false;
            }
        }
    }
}
