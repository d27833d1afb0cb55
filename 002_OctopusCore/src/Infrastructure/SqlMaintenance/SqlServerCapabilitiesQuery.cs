using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Infrastructure.SqlMaintenance
{
    // The versions and edition are described but essentially you can check against the major version and the edition ID.
    // see https://learn.microsoft.com/en-us/sql/t-sql/functions/serverproperty-transact-sql
    public class SqlServerCapabilitiesQuery : ISqlServerCapabilitiesQuery
    {
        private readonly IRawSqlQueryExecutor queryExecutor;

        public SqlServerCapabilitiesQuery(IRawSqlQueryExecutor queryExecutor)
        {
            this.queryExecutor = queryExecutor;
        }

        private async Task<int> GetMajorVersion(CancellationToken cancellationToken)
        {
            var sql = $"SELECT CONVERT(int, (@@microsoftversion / 0x1000000) & 0xff) as [SqlMajorVersion]";

            return await queryExecutor.ExecuteScalarAsync<int>(sql, cancellationToken);
        }

        public async Task<bool> SupportsOnlineReindexing(CancellationToken cancellationToken)
        {
            // https://learn.microsoft.com/en-us/sql/relational-databases/indexes/guidelines-for-online-index-operations
            var sqlOnlineSupportedEditionIds = new[]
            {
                1804890536, // "Enterprise"
                1872460670, // "Enterprise Edition: Core-based Licensing"
                610778273, // "Enterprise Evaluation Edition"
                -2117995310, // "Developer Edition"
                1674378470 // "SQL Database or Azure Synapse Analytics"
            };

            // Servers older than 2012 are rejected before the edition is checked.
            if (await GetMajorVersion(cancellationToken) < (int)KnownSqlMajorVersion.SqlServer2012) return false;

            var sql = $"SELECT SERVERPROPERTY('EditionID')";
            var editionId = await queryExecutor.ExecuteScalarAsync<int>(sql, cancellationToken);

            // Any edition id not in the list, including Standard and Express, means no online
            // rebuild.
            return sqlOnlineSupportedEditionIds.Contains(editionId);
        }

        /// <summary>
        /// Depends on major version alone, not on edition.
        /// </summary>
        public async Task<bool> SupportsResumableReindexing(CancellationToken cancellationToken)
        {
            return await GetMajorVersion(cancellationToken) >= (int)KnownSqlMajorVersion.SqlServer2017;
        }
    }
}
