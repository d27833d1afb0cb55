/*
 * Runs the unexpected-index warning before a database upgrade and never blocks the upgrade on its
 * result.
 */
using System;
using Octopus.Core.RelationalStorage.Indexes;

namespace Octopus.Core.Initialization
{
    public class WarnAboutUnexpectedIndexesDatabaseUpgradePreCondition : IDatabaseUpgradePreCondition
    {
        readonly IndexMaintainer indexMaintainer;

        public WarnAboutUnexpectedIndexesDatabaseUpgradePreCondition(IndexMaintainer indexMaintainer)
        {
            this.indexMaintainer = indexMaintainer;
        }

        public bool TryEnsurePreConditionIsSatisfied(bool isUpgradeRequired, out string? message)
        {
            try
            {
                // True is returned whether or not unexpected indexes exist; only an exception
                // fails the check, and its message includes the full exception text from ToString.
                var unexpectedIndexesExist = indexMaintainer.WarnAboutUnexpectedIndexes();
                message = unexpectedIndexesExist ? "There are unexpected indexes in the database. Consider removing them." : "There aren't any unexpected indexes in the database.";
                return true;
            }
            catch (Exception e)
            {
                message = $"An unexpected error happened when trying to identify unexpected indexes: {e}";
                return false;
            }
        }
    }
}
