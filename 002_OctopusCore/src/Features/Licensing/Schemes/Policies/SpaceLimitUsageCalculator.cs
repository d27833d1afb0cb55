/*
 * Counts spaces for licensing using two scalar SQL queries, then adds the number the caller plans
 * to create.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class SpaceLimitUsageCalculator
    {
        static readonly string SpacesTableName = TableName.For<Model.Spaces.Space>();

        internal static int GetUsage(IRawSqlQueryExecutor queryExecutor, int numberOfSpacesToAdd = 0)
        {
            // Checks whether the spaces table has an IsPrivate column. Only when exactly one match
            // is found are private spaces left out of the count.
            var filterPrivate = queryExecutor.ExecuteScalar<int>($@"SELECT Count(*)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = N'{SpacesTableName}' AND COLUMN_NAME = 'IsPrivate'") == 1
                ? "WHERE IsPrivate = 0"
                : string.Empty;

            // Returns 0 if the table is absent from the dbo schema, instead of failing. NOLOCK
            // reads without waiting on locks.
            var usage = queryExecutor.ExecuteScalar<int>(@$"IF (EXISTS (SELECT *
                    FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_SCHEMA = 'dbo'
                    AND  TABLE_NAME = '{SpacesTableName}'))
                        SELECT COUNT(*) FROM [{SpacesTableName}] WITH (NOLOCK)
                        {filterPrivate}
                    ELSE
                        SELECT 0");

            // For example, 3 counted spaces and 2 to add gives 5.
            return usage + numberOfSpacesToAdd;
        }
    }
}
