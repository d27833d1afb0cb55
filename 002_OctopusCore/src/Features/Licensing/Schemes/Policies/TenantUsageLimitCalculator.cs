/*
 * Counts tenants for the tenant limit with raw SQL and returns 0 when the tenant table does not
 * exist. Disabled tenants are filtered out only when the IsDisabled column exists and the caller
 * does not count them.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class TenantUsageLimitCalculator
{
    readonly IRawSqlQueryExecutor queryExecutor;
    /// <summary>
    /// Only a true result is cached; a missing column is checked again on each call.
    /// </summary>
    bool? isDisabledFiltering;

    public TenantUsageLimitCalculator(IRawSqlQueryExecutor queryExecutor)
    {
        this.queryExecutor = queryExecutor;
    }

    public bool GetIsDisabledColumnExists()
    {
        if (isDisabledFiltering is true)
            return isDisabledFiltering.Value;
        isDisabledFiltering = queryExecutor.ColumnExists(TableName.For<Tenant>(), nameof(Tenant.IsDisabled));
        return isDisabledFiltering.Value;
    }

    public int GetUsage(bool countDisabled, int numberToAdd = 0)
    {
        var isDisabledSql = string.Empty;
        if (GetIsDisabledColumnExists() && !countDisabled)
        {
            isDisabledSql = $"WHERE {nameof(Tenant.IsDisabled)} = 0";
        }

        var countSql = $@"IF (EXISTS (SELECT *
    FROM INFORMATION_SCHEMA.TABLES
    WHERE TABLE_SCHEMA = 'dbo'
    AND  TABLE_NAME = '{TableName.For<Tenant>()}'))
        SELECT COUNT(*) FROM [{TableName.For<Tenant>()}] WITH (NOLOCK)
        {isDisabledSql}
    ELSE
        SELECT 0";
        // The count is read with NOLOCK and then numberToAdd is added; for example, 4 tenants with
        // 1 to add gives 5.
        return queryExecutor.ExecuteScalar<int>(countSql) + numberToAdd;
    }
}
